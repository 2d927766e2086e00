/*
 * Inserts raster images and EMF/WMF metafiles, from files or from the clipboard, onto the slide
 * shown in the active PowerPoint window. Paths are first normalized: trimmed, made absolute,
 * filtered by existence and extension, de-duplicated and optionally sorted. Each file is then
 * sized by TryResolveInsertSizePt, placed at the point from ComputeAnchor and added with
 * AddPicture. Raster batches are then arranged or selected. Metafiles are stacked vertically and,
 * in Parts mode, broken apart and tidied by FinalizeBrokenEmfParts, which can merge axis titles
 * and group the pieces for font sync. Each import or paste starts a new undo entry before the
 * first shape is added, and when the owning presentation can be read, the source is recorded
 * through the PictureVault helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services.SemParticleLab;
using Microsoft.Office.Interop.PowerPoint;
using Forms = System.Windows.Forms;
using Point = System.Drawing.Point;

namespace EVNERIA.Services
{
    /// <summary>
    /// 将图片与 EMF/WMF 矢量图导入当前幻灯片，支持统一宽度、排列与剪贴板粘贴。
    /// </summary>
    internal static class PictureImportService
    {
        /// <summary>
        /// Office MsoTriState values passed to AddPicture: msoFalse is 0 and msoTrue is -1, so the
        /// calls below embed a copy of the file (LinkToFile false, SaveWithDocument true) rather
        /// than linking to it.
        /// </summary>
        private const int MsoTriStateFalse = 0;
        private const int MsoTriStateTrue = -1;
        /// <summary>
        /// Raster extensions accepted by IsSupportedImagePath, compared case-insensitively against
        /// Path.GetExtension, which includes the leading dot; keep in step with the patterns in
        /// OpenFileFilter.
        /// </summary>
        private static readonly string[] ImageExtensions =
        {
            ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif", ".webp"
        };

        /// <summary>
        /// Windows Forms filter string made of alternating label|pattern pairs; the first pair
        /// covers every raster and metafile extension this class accepts.
        /// </summary>
        private static readonly string OpenFileFilter =
            "图片与矢量图|" +
            "*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.gif;*.webp;*.emf;*.wmf|" +
            "图片|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.gif;*.webp|" +
            "矢量图 (EMF/WMF)|*.emf;*.wmf|" +
            "所有文件|*.*";

        /// <summary>
        /// Extensions routed to the metafile path, checked by IsSupportedVectorMetafilePath.
        /// </summary>
        private static readonly string[] VectorMetafileExtensions = { ".emf", ".wmf" };

        private static readonly string VectorOpenFileFilter =
            "矢量图 (EMF/WMF)|*.emf;*.wmf|" +
            "EMF|*.emf|WMF|*.wmf|所有文件|*.*";

        public static string GetOpenFileFilter() => OpenFileFilter;

        /// <summary>矢量图（EMF/WMF）选择过滤器。</summary>
        public static string GetVectorMetafileOpenFileFilter() => VectorOpenFileFilter;

        /// <inheritdoc cref="GetVectorMetafileOpenFileFilter" />
        public static string GetEmfOpenFileFilter() => GetVectorMetafileOpenFileFilter();

        /// <summary>
        /// Despite its name, this returns rasters and metafiles alike.
        /// </summary>
        public static IReadOnlyList<string> CollectImagePathsFromFolder(string folderPath, bool sortByFileName)
            => CollectImportPathsFromFolder(folderPath, sortByFileName);

        public static IReadOnlyList<string> CollectImportPathsFromFolder(string folderPath, bool sortByFileName)
        {
            // A blank or missing folder yields an empty list rather than an exception.
            if (string.IsNullOrWhiteSpace(folderPath) || !System.IO.Directory.Exists(folderPath))
                return Array.Empty<string>();

            // Only the folder's top level is scanned; each entry must exist and carry a raster or
            // metafile extension.
            var files = System.IO.Directory.EnumerateFiles(folderPath)
                .Where(IsSupportedImportPath)
                .ToList();

            // Without sorting, the order is whatever the file system enumerates; sorting is
            // ordinal and case-insensitive, so "img1", "img10", "img2" come out in that order.
            if (sortByFileName)
                files.Sort(StringComparer.OrdinalIgnoreCase);

            return files;
        }

        /// <summary>
        /// Despite the general name, this keeps raster images only; metafiles are dropped.
        /// </summary>
        public static IReadOnlyList<string> NormalizePaths(IEnumerable<string> paths, bool sortByFileName)
            => NormalizeRasterPaths(paths, sortByFileName);

        public static IReadOnlyList<string> NormalizeImportPaths(IEnumerable<string> paths, bool sortByFileName)
        {
            // Null input becomes an empty list; each entry is trimmed and made absolute before the
            // existence check, so relative paths resolve against the current directory, and
            // Distinct keeps the first of entries that differ only in letter case.
            var list = paths?
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => Path.GetFullPath(p.Trim()))
                .Where(IsSupportedImportPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            if (sortByFileName)
                list.Sort(StringComparer.OrdinalIgnoreCase);

            return list;
        }

        public static IReadOnlyList<string> NormalizeRasterPaths(IEnumerable<string> paths, bool sortByFileName)
        {
            // Same pipeline as NormalizeImportPaths, but the filter admits only raster extensions.
            var list = paths?
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => Path.GetFullPath(p.Trim()))
                .Where(IsSupportedImagePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            if (sortByFileName)
                list.Sort(StringComparer.OrdinalIgnoreCase);

            return list;
        }

        /// <summary>
        /// 统一入口：位图按 <see cref="PictureImportOptions"/> 批量插入；EMF/WMF 按组合模式打散导入。
        /// 同一次调用中若同时选中位图与矢量图，两类会分别导入。
        /// </summary>
        public static (int rasterInserted, int vectorImported) ImportMixedFilesToActiveSlide(
            Microsoft.Office.Interop.PowerPoint.Application app,
            IEnumerable<string> filePaths,
            PictureImportOptions importOptions,
            ArrangeOptions arrangeOptions,
            EmfImportCombineMode emfCombineMode,
            OriginImportPostContext emfPostContext)
        {
            // A null options object counts as sort-on here, matching the "?? true" default used in
            // ImportToActiveSlide.
            var normalized = NormalizeImportPaths(filePaths, importOptions?.SortByFileName != false);
            // The normalized list is split by extension; no path lands in both lists because the
            // two extension sets do not overlap.
            var rasterPaths = normalized.Where(IsSupportedRasterImagePath).ToList();
            var vectorPaths = normalized.Where(IsSupportedVectorMetafilePath).ToList();

            int rasterCount = 0;
            // Rasters go first; ImportToActiveSlide throws when none of them can be inserted, and
            // in that case the metafile step below is not reached.
            if (rasterPaths.Count > 0)
                rasterCount = ImportToActiveSlide(app, rasterPaths, importOptions, arrangeOptions);

            int vectorCount = 0;
            if (vectorPaths.Count > 0)
            {
                // Metafile import and its post-processing are handed to
                // OriginImportWorkflowService together with the combine mode and post context.
                vectorCount = OriginImportWorkflowService.RunFileImportWithPostProcess(
                    app, vectorPaths, importOptions, emfCombineMode, emfPostContext);
            }

            // Reached with two zeros only when both lists were empty or both steps returned zero
            // without throwing.
            if (rasterCount == 0 && vectorCount == 0)
                throw new InvalidOperationException("未选择有效的图片或 EMF/WMF 文件。");

            return (rasterCount, vectorCount);
        }

        public static int ImportToActiveSlide(
            Microsoft.Office.Interop.PowerPoint.Application app,
            IReadOnlyList<string> filePaths,
            PictureImportOptions importOptions,
            ArrangeOptions arrangeOptions)
        {
            // Paths are normalized again because this public method may be called directly; only
            // rasters survive.
            var resolved = NormalizeRasterPaths(filePaths, importOptions?.SortByFileName ?? true);
            if (resolved.Count == 0)
                throw new InvalidOperationException("未选择有效的图片文件。");

            return ImportRasterToActiveSlide(app, resolved, importOptions, arrangeOptions);
        }

        private static int ImportRasterToActiveSlide(
            Microsoft.Office.Interop.PowerPoint.Application app,
            IReadOnlyList<string> paths,
            PictureImportOptions importOptions,
            ArrangeOptions arrangeOptions)
        {
            if (app == null)
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");

            // The slide comes from the UI document window's view, so a window without a current
            // slide is rejected before anything is inserted.
            var window = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (window?.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");

            if (paths == null || paths.Count == 0)
                throw new InvalidOperationException("未选择有效的图片文件。");

            // Called once per batch, before the first picture is added.
            PresentationImageQualityService.EnsureAppliedBeforeImport(app, importOptions);

            var slide = (Microsoft.Office.Interop.PowerPoint.Slide)window.View.Slide;
            var anchor = ComputeAnchor(slide, importOptions);
            // Non-null only when uniform width is off, there are at least two files and all share
            // one pixel size; it lets each matching file reuse one measured size.
            var batchSizeHint = TryBuildUniformNativeSizeHint(paths, importOptions);
            Microsoft.Office.Interop.PowerPoint.Presentation presentation = null;
            try
            {
                // If the parent cannot be read, presentation stays null and the vault ingest and
                // layout tags below are skipped, while insertion still proceeds.
                presentation = slide.Parent as Microsoft.Office.Interop.PowerPoint.Presentation;
            }
            catch
            {
            }

            // 先开启本次 Ribbon 导入的全新撤销条目，再插入首个图元。
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var inserted = new List<Microsoft.Office.Interop.PowerPoint.Shape>(paths.Count);
            foreach (var path in paths)
            {
                // Files whose size cannot be resolved are skipped silently.
                if (!TryResolveInsertSizePt(path, importOptions, batchSizeHint, out var widthPt, out var heightPt))
                    continue;

                Microsoft.Office.Interop.PowerPoint.Shape shape;
                try
                {
                    // Called through dynamic; every image in the batch is placed at the same
                    // anchor point, so they overlap until arranged.
                    shape = (Microsoft.Office.Interop.PowerPoint.Shape)((dynamic)slide).Shapes.AddPicture(
                        path,
                        MsoTriStateFalse,
                        MsoTriStateTrue,
                        (float)anchor.Left,
                        (float)anchor.Top,
                        (float)widthPt,
                        (float)heightPt);
                }
                catch
                {
                    // A file that PowerPoint rejects is skipped; only an empty result at the end
                    // raises an error.
                    continue;
                }

                if (presentation != null)
                {
                    string ingestedPath;
                    // The ingested path returned here is not used further in this method.
                    PictureVaultStore.TryIngestImportedFile(
                        presentation, slide, shape, path, out ingestedPath);
                    // Records the anchor and the resolved size in points, not the shape's live
                    // geometry.
                    PictureVaultTags.SetOriginLayoutPt(shape, (float)anchor.Left, (float)anchor.Top, (float)widthPt, (float)heightPt);
                }

                inserted.Add(shape);
            }

            if (inserted.Count == 0)
                throw new InvalidOperationException("未能插入任何图片，请检查文件格式或路径是否有效。");

            // Arranging needs the option flag, arrange settings and at least two shapes; the
            // shapes are first made the active selection, then passed to the arranger.
            if (importOptions?.ArrangeAfterImport == true && arrangeOptions != null && inserted.Count >= 2)
            {
                SmartSelectionService.ApplySelectionToShapes(app, inserted, true);
                ImageArrangeService.Arrange(app, arrangeOptions, inserted);
            }
            else
            {
                SelectShapes(inserted);
            }

            try
            {
                // Runs after selection; any exception is swallowed, so it cannot fail an import
                // that already inserted shapes.
                SemParticleLab.SemCloudCalibPrefetch.TryScheduleForPictures(app, slide, inserted);
            }
            catch
            {
            }

            // Count of pictures actually inserted, which can be less than paths.Count.
            return inserted.Count;
        }

        /// <summary>
        /// 计算「统一宽度」关闭时同一批图片的原生尺寸（单位 pt）。
        /// 要求批量内每张图尺寸完全一致且均可解析为 PNG/JPG 等；否则返回 null 作为保底。
        /// </summary>
        private static ImportSizeBatchHint TryBuildUniformNativeSizeHint(
            IReadOnlyList<string> paths,
            PictureImportOptions importOptions)
        {
            // Null options count as uniform width on, which disables the hint; a single file gets
            // no hint since there is nothing to share.
            if ((importOptions?.UseUniformWidthOnImport ?? true) || paths == null || paths.Count < 2)
                return null;

            ImportSizeBatchHint hint = null;
            foreach (var path in paths)
            {
                // One unreadable file abandons the hint for the whole batch, and
                // TryResolveInsertSizePt then measures each file on its own.
                if (!TryGetPixelSize(path, out var pxW, out var pxH))
                    return null;

                if (hint == null)
                {
                    // Only the first file's DPI is read, and later files are matched on pixel size
                    // alone; for example, a first file of 1920×1080 px at 96 DPI gives 1440×810
                    // pt, reused for every other 1920×1080 file.
                    if (!TryGetNativeInsertSizePt(path, out var widthPt, out var heightPt))
                        return null;
                    hint = new ImportSizeBatchHint
                    {
                        PixelWidth = pxW,
                        PixelHeight = pxH,
                        WidthPt = widthPt,
                        HeightPt = heightPt
                    };
                }
                else if (pxW != hint.PixelWidth || pxH != hint.PixelHeight)
                {
                    // One mismatched pixel size discards the hint entirely.
                    return null;
                }
            }

            return hint;
        }

        /// <summary>
        /// Overload that does not report the created top-level shapes.
        /// </summary>
        public static int ImportEmfToActiveSlide(
            Microsoft.Office.Interop.PowerPoint.Application app,
            IReadOnlyList<string> filePaths,
            PictureImportOptions importOptions,
            EmfImportCombineMode combineMode)
            => ImportEmfToActiveSlide(app, filePaths, importOptions, combineMode, null);

        /// <summary>
        /// 导入 EMF/WMF：<see cref="EmfImportCombineMode.Parts"/> 打散为可编辑图元；<see cref="EmfImportCombineMode.Group"/> 整组插入。</summary>
        public static int ImportEmfToActiveSlide(
            Microsoft.Office.Interop.PowerPoint.Application app,
            IReadOnlyList<string> filePaths,
            PictureImportOptions importOptions,
            EmfImportCombineMode combineMode,
            IList<Microsoft.Office.Interop.PowerPoint.Shape> topLevelShapesOut)
        {
            if (app == null)
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");

            var window = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (window == null || window.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");

            // Only EMF/WMF paths are kept; raster paths passed here are dropped.
            var paths = NormalizeVectorMetafilePaths(filePaths, importOptions?.SortByFileName != false);
            if (paths.Count == 0)
                throw new InvalidOperationException("未选择有效的 EMF/WMF 文件。");

            var slide = (Microsoft.Office.Interop.PowerPoint.Slide)window.View.Slide;
            var anchor = ComputeAnchor(slide, importOptions);
            // Same hint rule as the raster import: only with uniform width off and all files of
            // one pixel size.
            var batchHint = TryBuildUniformNativeSizeHint(paths, importOptions);
            Microsoft.Office.Interop.PowerPoint.Presentation presentation = null;
            try
            {
                presentation = slide.Parent as Microsoft.Office.Interop.PowerPoint.Presentation;
            }
            catch
            {
            }

            // 与位图导入一致：首张 EMF 插入前开启新的撤销条目。
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // topLevel collects the final shapes for each file (the whole picture in Group mode,
            // or the finalized parts in Parts mode); ingestedEmfPaths keeps the vault paths in
            // import order.
            var topLevel = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            var ingestedEmfPaths = new List<string>();
            // left stays fixed for the batch, while top moves down after each file so successive
            // metafiles stack vertically.
            var left = anchor.Left;
            var top = anchor.Top;
            // Vertical gap of 0.5 cm between stacked metafiles.
            var gapPt = ImageArrangeService.CmToPoints(0.5);

            foreach (var path in paths)
            {
                if (!TryResolveInsertSizePt(path, importOptions, batchHint, out var widthPt, out var heightPt))
                    continue;

                Microsoft.Office.Interop.PowerPoint.Shape emfPic;
                try
                {
                    // Each metafile is first inserted as one embedded picture at the current
                    // stacking position.
                    emfPic = (Microsoft.Office.Interop.PowerPoint.Shape)((dynamic)slide).Shapes.AddPicture(
                        path,
                        MsoTriStateFalse,
                        MsoTriStateTrue,
                        (float)left,
                        (float)top,
                        (float)widthPt,
                        (float)heightPt);
                }
                catch
                {
                    continue;
                }

                string ingestedPath = null;
                if (presentation != null)
                {
                    // The returned vault path is needed for the tagging and group binding below;
                    // it stays null when there is no presentation.
                    PictureVaultStore.TryIngestFileToVault(
                        presentation, path, "import", path, out ingestedPath);
                }

                List<Microsoft.Office.Interop.PowerPoint.Shape> importedParts;
                // Parts mode breaks the picture into editable shapes and then tidies them; Group
                // mode keeps the inserted picture as it is.
                if (combineMode == EmfImportCombineMode.Parts)
                {
                    var editableParts = EmfBreakApartService.BreakApartToEditableShapes(emfPic);
                    importedParts = FinalizeBrokenEmfParts(
                        app, slide, editableParts, importOptions);
                }
                else
                {
                    importedParts = new List<Microsoft.Office.Interop.PowerPoint.Shape> { emfPic };
                }

                // Tagging needs both the presentation and a vault path; files that were not
                // ingested are imported untagged and are left out of ingestedEmfPaths.
                if (presentation != null && !string.IsNullOrWhiteSpace(ingestedPath))
                {
                    PictureVaultEmfHelper.ApplyTagsAfterEmfImport(
                        presentation, slide, importedParts, ingestedPath, combineMode,
                        importOptions, (float)left, (float)top, (float)widthPt, (float)heightPt);
                    ingestedEmfPaths.Add(ingestedPath);
                }

                topLevel.AddRange(importedParts);
                // In a batch, the next file starts one gap below the lowest bottom of this file's
                // shapes; for example, parts ending at 300 pt place the next file at 300 pt plus
                // 0.5 cm.
                if (paths.Count > 1)
                    top = GetShapesBottom(importedParts) + gapPt;
            }

            if (topLevel.Count == 0)
                throw new InvalidOperationException("未能插入任何矢量图，请检查文件是否有效。");

            // A single Parts result is selected directly; multi-part results are not reselected
            // here.
            if (combineMode == EmfImportCombineMode.Parts && topLevel.Count == 1)
            {
                try
                {
                    ((dynamic)topLevel[0]).Select();
                }
                catch
                {
                }
            }

            // In Group mode several metafiles are grouped into one shape unless ArrangeAfterImport
            // is on, in which case they stay separate pictures.
            if (combineMode == EmfImportCombineMode.Group
                && topLevel.Count >= 2
                && !ShouldKeepMultiEmfAsSeparateMetafiles(importOptions))
            {
                topLevel = TryGroupShapes(slide, topLevel);
                // The group is bound to the first file's vault path only when grouping produced
                // exactly one shape.
                if (presentation != null && ingestedEmfPaths.Count > 0 && topLevel.Count == 1)
                {
                    PictureVaultStore.BindAssetToShapes(
                        presentation, slide, topLevel, ingestedEmfPaths[0],
                        "metafile", "multi_emf_group");
                }
            }

            if (combineMode == EmfImportCombineMode.Group)
                SelectShapes(topLevel);

            // The caller's list is cleared and refilled, so it holds only this call's shapes.
            if (topLevelShapesOut != null)
            {
                topLevelShapesOut.Clear();
                foreach (var s in topLevel)
                    topLevelShapesOut.Add(s);
            }

            // The prefetch runs only in Group mode, and its exceptions are swallowed.
            if (combineMode == EmfImportCombineMode.Group)
            {
                try
                {
                    SemParticleLab.SemCloudCalibPrefetch.TryScheduleForPictures(app, slide, topLevel);
                }
                catch
                {
                }
            }

            // Count of top-level shapes: after grouping this can be 1 for many files, and in Parts
            // mode it counts groups or parts, not files.
            return topLevel.Count;
        }

        /// <summary>
        /// True keeps multiple Group-mode metafiles ungrouped; a null options object gives false.
        /// </summary>
        private static bool ShouldKeepMultiEmfAsSeparateMetafiles(PictureImportOptions importOptions)
        {
            return importOptions != null && importOptions.ArrangeAfterImport;
        }

        /// <summary>EMF 宽高比（width/height），用于统一导入宽度时计算高度。</summary>
        public static bool TryGetEmfLayoutSizePublic(string path, out double aspectWidthOverHeight)
            => TryGetEmfLayoutSize(path, out aspectWidthOverHeight);

        /// <summary>
        /// Returns the greatest Top + Height among the shapes, skipping any that throw when read.
        /// </summary>
        private static double GetShapesBottom(IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> shapes)
        {
            if (shapes == null || shapes.Count == 0)
                return 0;
            double bottom = double.MinValue;
            foreach (var s in shapes)
            {
                try { bottom = Math.Max(bottom, s.Top + s.Height); } catch { }
            }

            // Returns 0 when no shape could be read, which puts the next stacked file one gap
            // below the slide top.
            return bottom > double.MinValue ? bottom : 0;
        }

        /// <summary>
        /// Metafile counterpart of NormalizeImportPaths: trim, make absolute, keep existing
        /// .emf/.wmf files, de-duplicate case-insensitively and optionally sort.
        /// </summary>
        public static IReadOnlyList<string> NormalizeVectorMetafilePaths(
            IEnumerable<string> paths,
            bool sortByFileName)
        {
            var list = paths?
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => Path.GetFullPath(p.Trim()))
                .Where(IsSupportedVectorMetafilePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            if (sortByFileName)
                list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        public static IReadOnlyList<string> NormalizeEmfPaths(
            IEnumerable<string> paths,
            bool sortByFileName)
            => NormalizeVectorMetafilePaths(paths, sortByFileName);

        /// <summary>剪贴板可粘贴内容的类型。</summary>
        internal enum ClipboardPasteKind
        {
            None,
            /// <summary>
            /// Set when the clipboard holds an enhanced metafile; this wins over Bitmap when both
            /// are present.
            /// </summary>
            VectorMetafile,
            Bitmap
        }

        public static ClipboardPasteKind DetectClipboardPasteKind()
        {
            // Windows Forms clipboard access can throw, for example when another process holds the
            // clipboard or the thread is not STA; any failure reports None.
            try
            {
                // Metafile is checked first, so content offered both as a metafile and as a bitmap
                // goes down the vector path.
                if (Clipboard.ContainsData(DataFormats.EnhancedMetafile))
                    return ClipboardPasteKind.VectorMetafile;
                if (Clipboard.ContainsImage())
                    return ClipboardPasteKind.Bitmap;
            }
            catch
            {
            }

            return ClipboardPasteKind.None;
        }

        /// <summary>
        /// 智能粘贴：EMF 矢量图按「生成图元」规则处理；位图走常规 <c>View.Paste</c>。
        /// </summary>
        public static int PasteSmartFromClipboard(
            Microsoft.Office.Interop.PowerPoint.Application app,
            PictureImportOptions importOptions,
            EmfImportCombineMode combineMode,
            OriginImportPostContext postContext)
        {
            var kind = DetectClipboardPasteKind();
            if (kind == ClipboardPasteKind.VectorMetafile)
            {
                var pastedShapes = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
                var count = PasteVectorMetafileFromClipboard(
                    app, importOptions, combineMode, pastedShapes);
                // Group mode skips the post-import step; in Parts mode the finalized shapes are
                // passed to it.
                if (combineMode != EmfImportCombineMode.Group)
                    OriginImportWorkflowService.ApplyPostImport(app, pastedShapes, importOptions, postContext);
                return count;
            }

            if (kind == ClipboardPasteKind.Bitmap)
                return PasteBitmapFromClipboard(app);

            // Reached when detection returned None, including when the clipboard could not be
            // read.
            throw new InvalidOperationException("剪贴板中未检测到矢量图元或位图。请先在 Origin 中复制图形。");
        }

        private static int PasteBitmapFromClipboard(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app?.ActiveWindow?.View == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            try
            {
                // The bitmap is pasted by PowerPoint as is, with no resizing or tagging here.
                app.ActiveWindow.View.Paste();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("剪贴板位图粘贴失败。", ex);
            }

            // Reports at least 1 even when no shape ends up selected after the paste.
            return Math.Max(1, ShapePictureHelper.CollectSelectedShapes(app).Count);
        }

        /// <summary>
        /// 粘贴剪贴板中的 EMF 图元，规则与文件导入一致：
        /// <see cref="EmfImportCombineMode.Parts"/> 打散为可编辑图元；<see cref="EmfImportCombineMode.Group"/> 组合为一整体。
        /// </summary>
        public static int PasteVectorMetafileFromClipboard(
            Microsoft.Office.Interop.PowerPoint.Application app,
            PictureImportOptions importOptions,
            EmfImportCombineMode combineMode)
            => PasteVectorMetafileFromClipboard(app, importOptions, combineMode, null);

        /// <summary>返回本次「生成图元」产生的顶层对象（供后处理）。</summary>
        public static int PasteVectorMetafileFromClipboard(
            Microsoft.Office.Interop.PowerPoint.Application app,
            PictureImportOptions importOptions,
            EmfImportCombineMode combineMode,
            IList<Microsoft.Office.Interop.PowerPoint.Shape> topLevelShapesOut)
        {
            if (app?.ActiveWindow?.View == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            try
            {
                // The pasted object is then read from the window selection.
                app.ActiveWindow.View.Paste();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("剪贴板粘贴失败。请先在 Origin 中复制图形。", ex);
            }

            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            // If nothing is selected after pasting, the last shape in the slide's Shapes
            // collection is selected as the likely pasted object; if that fails, the selection
            // stays empty.
            if (selected.Count == 0)
            {
                var sl = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
                if (sl.Shapes.Count >= 1)
                {
                    try
                    {
                        ((dynamic)sl.Shapes[sl.Shapes.Count]).Select();
                        selected = ShapePictureHelper.CollectSelectedShapes(app);
                    }
                    catch
                    {
                    }
                }
            }

            // Exactly one shape is required, so a paste that produced several shapes is refused
            // rather than guessed at.
            if (selected.Count != 1)
                throw new InvalidOperationException("粘贴后请确保仅选中一个图元对象，再重试；或改用「导入 EMF/WMF」从文件导入。");

            var emfShape = selected[0];
            var slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
            // Geometry is captured now because in Parts mode the pasted shape is deleted before
            // tagging.
            var pasteLeft = emfShape.Left;
            var pasteTop = emfShape.Top;
            var pasteWidth = emfShape.Width;
            var pasteHeight = emfShape.Height;
            Microsoft.Office.Interop.PowerPoint.Presentation presentation = null;
            try
            {
                presentation = slide.Parent as Microsoft.Office.Interop.PowerPoint.Presentation;
            }
            catch
            {
            }

            string ingestedPath = null;
            // The vault capture is taken from the pasted shape before it may be broken apart and
            // deleted.
            if (presentation != null)
                PictureVaultEmfHelper.TryIngestPastedMetafileCapture(
                    presentation, emfShape, out ingestedPath);

            if (combineMode == EmfImportCombineMode.Parts)
            {
                // Parts are built from the pasted shape first; the original is then removed so
                // only the editable pieces remain.
                var parts = EmfBreakApartService.BreakApartToEditableShapes(emfShape);
                TryDeleteShapeSafe(emfShape);
                // The finalized result may be one group or several parts, depending on the
                // options.
                var finalized = FinalizeBrokenEmfParts(
                    app, slide, parts, importOptions);
                if (presentation != null && !string.IsNullOrWhiteSpace(ingestedPath))
                {
                    PictureVaultEmfHelper.ApplyTagsAfterEmfImport(
                        presentation, slide, finalized, ingestedPath, combineMode,
                        importOptions, pasteLeft, pasteTop, pasteWidth, pasteHeight);
                }

                if (topLevelShapesOut != null)
                {
                    topLevelShapesOut.Clear();
                    foreach (var s in finalized)
                        topLevelShapesOut.Add(s);
                }

                return finalized.Count;
            }

            // Group mode keeps the pasted shape as the single top-level result.
            if (topLevelShapesOut != null)
            {
                topLevelShapesOut.Clear();
                topLevelShapesOut.Add(emfShape);
            }

            if (presentation != null && !string.IsNullOrWhiteSpace(ingestedPath))
            {
                PictureVaultEmfHelper.ApplyTagsAfterEmfImport(
                    presentation, slide,
                    new List<Microsoft.Office.Interop.PowerPoint.Shape> { emfShape },
                    ingestedPath, combineMode, importOptions,
                    pasteLeft, pasteTop, pasteWidth, pasteHeight);
            }

            return 1;
        }

        /// <summary>
        /// Requires an existing file with a .emf or .wmf extension, compared case-insensitively.
        /// </summary>
        internal static bool IsSupportedVectorMetafilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            var ext = Path.GetExtension(path);
            return !string.IsNullOrEmpty(ext)
                   && VectorMetafileExtensions.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>从图库恢复 EMF：metafile 模式整图插入并清除裁剪，否则打散为可编辑图元。</summary>
        internal static List<Microsoft.Office.Interop.PowerPoint.Shape> RestoreEmfFromVaultAt(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            string emfPath,
            float left,
            float top,
            float widthPt,
            float heightPt,
            string emfImportMode,
            PictureImportOptions importOptions)
        {
            // Returns an empty list instead of throwing when the slide or file is missing or
            // insertion fails.
            if (slide == null || string.IsNullOrWhiteSpace(emfPath) || !File.Exists(emfPath))
                return new List<Microsoft.Office.Interop.PowerPoint.Shape>();

            Microsoft.Office.Interop.PowerPoint.Shape emfPic;
            try
            {
                emfPic = (Microsoft.Office.Interop.PowerPoint.Shape)((dynamic)slide).Shapes.AddPicture(
                    emfPath,
                    MsoTriStateFalse,
                    MsoTriStateTrue,
                    left,
                    top,
                    widthPt,
                    heightPt);
            }
            catch
            {
                return new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            }

            // The mode "metafile" (any letter case) keeps the whole picture with its crop reset;
            // any other value, including null, breaks it apart.
            if (string.Equals(emfImportMode, "metafile", StringComparison.OrdinalIgnoreCase))
            {
                TryClearPictureCrop(emfPic);
                return new List<Microsoft.Office.Interop.PowerPoint.Shape> { emfPic };
            }

            // The source picture is deleted after breaking apart, and app is passed as null, so
            // grouping skips the window selection and groups by shape names.
            var editableParts = EmfBreakApartService.BreakApartToEditableShapes(emfPic);
            TryDeleteShapeSafe(emfPic);
            return FinalizeBrokenEmfParts(null, slide, editableParts, importOptions);
        }

        /// <summary>
        /// 整理打散后的 EMF 图元：先确保可编辑，按需合并轴标题，再按需成组并标记缩放/字号同步。
        /// </summary>
        internal static List<Microsoft.Office.Interop.PowerPoint.Shape> FinalizeBrokenEmfParts(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> parts,
            PictureImportOptions importOptions)
        {
            if (parts == null || parts.Count == 0)
                return new List<Microsoft.Office.Interop.PowerPoint.Shape>();

            // The output of EnsureEditableEmfPartsForAxisMerge is used from here on whether or not
            // the merge option is set.
            var mergeParts = OriginAxisTitleMergeService.EnsureEditableEmfPartsForAxisMerge(parts);
            if (importOptions?.MergeAxisTitlesAfterBreakApart == true)
            {
                // The merge result replaces the list only when at least one merge happened and a
                // non-empty list came back.
                var (mergedList, mergeCount) = OriginAxisTitleMergeService.MergeAxisTitlesForImportedParts(
                    slide, mergeParts);
                if (mergeCount > 0 && mergedList != null && mergedList.Count > 0)
                    mergeParts = mergedList;

                if (mergeParts != null && mergeParts.Count > 0)
                {
                    OriginAxisTitleMergeService.FinalizeImportedAxisTitleLayoutOnShapes(
                        slide, mergeParts);
                }
            }

            // Grouping is on by default and only an explicit false turns it off; several shapes
            // are grouped, while a lone group shape is only marked for font sync if it is not
            // already.
            if (importOptions?.EmfGroupForScaleAfterBreakApart != false)
            {
                if (mergeParts.Count > 1)
                {
                    mergeParts = TryGroupEmfImportLikeManual(app, slide, mergeParts);
                }
                else if (mergeParts.Count == 1
                         && EmfBreakApartService.IsGroupShape(mergeParts[0])
                         && !GroupScaleFontSyncService.IsFontSyncGroup(mergeParts[0]))
                {
                    GroupScaleFontSyncService.MarkGroupForFontSync(mergeParts[0]);
                }
            }

            // The layout pass runs again after grouping so it sees the final top-level shapes.
            if (importOptions?.MergeAxisTitlesAfterBreakApart == true
                && mergeParts != null && mergeParts.Count > 0)
            {
                OriginAxisTitleMergeService.FinalizeImportedAxisTitleLayoutOnShapes(
                    slide, mergeParts);
            }

            return mergeParts;
        }

        /// <summary>批量导入专用：与图片编辑器「智能选图 + 成组」行为对齐。</summary>
        private static List<Microsoft.Office.Interop.PowerPoint.Shape> TryGroupEmfImportLikeManual(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> parts)
        {
            if (parts == null || parts.Count == 0)
                return new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            // A single shape is returned as is; if it is an unmarked group, it is marked for font
            // sync first.
            if (parts.Count == 1)
            {
                var solo = parts[0];
                if (EmfBreakApartService.IsGroupShape(solo)
                    && !GroupScaleFontSyncService.IsFontSyncGroup(solo))
                {
                    GroupScaleFontSyncService.MarkGroupForFontSync(solo);
                }

                return new List<Microsoft.Office.Interop.PowerPoint.Shape> { solo };
            }

            // With an application, the parts are selected through SmartSelectionService and
            // grouped from the window selection, which must be a shape selection of at least two
            // shapes; otherwise, or on any exception, name-based grouping below is used.
            if (app != null)
            {
                try
                {
                    SmartSelectionService.ApplySelectionToShapes(app, parts, true);
                    var selection = app.ActiveWindow?.Selection;
                    if (selection != null
                        && selection.Type == PpSelectionType.ppSelectionShapes
                        && selection.ShapeRange.Count >= 2)
                    {
                        var grouped = selection.ShapeRange.Group();
                        GroupScaleFontSyncService.MarkGroupForFontSync(grouped);
                        return new List<Microsoft.Office.Interop.PowerPoint.Shape> { grouped };
                    }
                }
                catch
                {
                    // 回退 Range 成组
                }
            }

            // Reached when app is null, the selection did not qualify, or grouping through the
            // selection threw.
            return TryGroupBrokenEmfPartsWithFontSync(slide, parts);
        }

        /// <summary>组合打散后的 EMF 图元；成功时仅返回顶层组并标记缩放/字号同步。</summary>
        private static List<Microsoft.Office.Interop.PowerPoint.Shape> TryGroupBrokenEmfPartsWithFontSync(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> parts)
        {
            // With fewer than two parts, returns a copy of the list, or an empty list for null.
            if (parts == null || parts.Count < 2)
                return parts?.ToList() ?? new List<Microsoft.Office.Interop.PowerPoint.Shape>();

            try
            {
                // Grouping is tried first through ImageMiscService; on failure, grouping by shape
                // names is tried, and a group that results from it is marked for font sync.
                var group = ImageMiscService.GroupShapesOnSlideForFontSync(slide, parts);
                return new List<Microsoft.Office.Interop.PowerPoint.Shape> { group };
            }
            catch
            {
                var groupedFallback = TryGroupShapes(slide, parts);
                if (groupedFallback.Count == 1 && EmfBreakApartService.IsGroupShape(groupedFallback[0]))
                {
                    try { GroupScaleFontSyncService.MarkGroupForFontSync(groupedFallback[0]); } catch { }
                }

                return groupedFallback;
            }
        }

        private static List<Microsoft.Office.Interop.PowerPoint.Shape> TryGroupShapes(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> shapes)
        {
            if (shapes == null || shapes.Count < 2)
                return shapes?.ToList() ?? new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            try
            {
                // Shapes are addressed by name for Shapes.Range; on any failure the original
                // shapes are returned ungrouped in a new list.
                var names = new object[shapes.Count];
                for (var i = 0; i < shapes.Count; i++)
                    names[i] = shapes[i].Name;

                var group = slide.Shapes.Range(names).Group();
                return new List<Microsoft.Office.Interop.PowerPoint.Shape> { group };
            }
            catch
            {
                return shapes.ToList();
            }
        }

        private static void TryClearPictureCrop(Microsoft.Office.Interop.PowerPoint.Shape pic)
        {
            if (pic == null)
                return;
            try
            {
                var fmt = pic.PictureFormat;
                // Resets all four crop edges to zero; failures, such as a shape without picture
                // formatting, are ignored.
                fmt.CropLeft = 0;
                fmt.CropRight = 0;
                fmt.CropTop = 0;
                fmt.CropBottom = 0;
            }
            catch
            {
            }
        }

        private static bool TryGetEmfLayoutSize(string path, out double aspectWidthOverHeight)
        {
            // Reads the pixel size through System.Drawing, so this also works on raster files; the
            // aspect stays 1 on failure, and the height is clamped to at least 1, so 800×600 px
            // gives about 1.333.
            aspectWidthOverHeight = 1;
            if (!TryGetPixelSize(path, out var w, out var h))
                return false;

            aspectWidthOverHeight = (double)w / Math.Max(1, h);
            return true;
        }

        private static bool IsSupportedRasterImagePath(string path)
            => IsSupportedImagePath(path);

        private static bool IsSupportedImportPath(string path)
            => IsSupportedRasterImagePath(path) || IsSupportedVectorMetafilePath(path);

        private static bool IsSupportedImagePath(string path)
        {
            // Requires an existing file with one of the raster extensions, compared
            // case-insensitively.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            var ext = Path.GetExtension(path);
            return !string.IsNullOrEmpty(ext)
                   && ImageExtensions.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
        }

        private static bool TryGetPixelSize(string path, out int width, out int height)
        {
            width = 0;
            height = 0;
            try
            {
                // Loads the whole image only to read its dimensions, and the using block releases
                // the file; zero dimensions or any load error report false.
                using (var image = System.Drawing.Image.FromFile(path))
                {
                    width = image.Width;
                    height = image.Height;
                    return width > 0 && height > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 插入尺寸：
        /// <list type="bullet">
        /// <item>统一宽度（默认开启）：宽度 = 目标厘米，高度按宽高比。</item>
        /// <item>统一宽度关闭时：使用文件原始占页大小（像素+DPI→pt）；
        /// <paramref name="batchHint"/> 非空且像素尺寸一致时直接复用其尺寸。</item>
        /// </list>
        /// </summary>
        private static bool TryResolveInsertSizePt(
            string path,
            PictureImportOptions importOptions,
            ImportSizeBatchHint batchHint,
            out double widthPt,
            out double heightPt)
        {
            widthPt = 0;
            heightPt = 0;
            if (string.IsNullOrWhiteSpace(path))
                return false;

            // With uniform width off, the batch hint is used when this file's pixel size matches
            // it, otherwise the file's native size; if both fail, control falls through to the
            // uniform-width calculation.
            if (!(importOptions?.UseUniformWidthOnImport ?? true))
            {
                if (batchHint != null
                    && TryGetPixelSize(path, out var pxW, out var pxH)
                    && pxW == batchHint.PixelWidth
                    && pxH == batchHint.PixelHeight)
                {
                    widthPt = batchHint.WidthPt;
                    heightPt = batchHint.HeightPt;
                    return true;
                }

                if (TryGetNativeInsertSizePt(path, out widthPt, out heightPt))
                    return true;
            }

            // The target width defaults to 10 cm and is clamped to at least 0.1 cm.
            var targetWidthCm = Math.Max(0.1, importOptions?.TargetWidthCm ?? 10.0);
            double aspectWidthOverHeight = 1;
            // The aspect stays 1 (square) when the file's size cannot be read; for example,
            // 1200×800 px gives 1.5, so the height is two thirds of the target width.
            if (TryGetEmfLayoutSize(path, out var emfAspect))
                aspectWidthOverHeight = emfAspect;
            else if (TryGetPixelSize(path, out var pxW2, out var pxH2))
                aspectWidthOverHeight = pxW2 / (double)Math.Max(1, pxH2);

            (widthPt, heightPt) = ComputeInsertSizePtFromUniformWidth(targetWidthCm, aspectWidthOverHeight);
            // Both dimensions must exceed 0.5 pt, otherwise the callers skip the file.
            return widthPt > 0.5 && heightPt > 0.5;
        }

        private static bool TryGetNativeInsertSizePt(string path, out double widthPt, out double heightPt)
        {
            widthPt = 0;
            heightPt = 0;
            try
            {
                using (var image = System.Drawing.Image.FromFile(path))
                {
                    // Resolution is clamped to at least 1 DPI to avoid dividing by zero; points
                    // are pixels × 72 / DPI, so 960 px gives 720 pt at 96 DPI and 230.4 pt at 300
                    // DPI.
                    var hres = Math.Max(1f, image.HorizontalResolution);
                    var vres = Math.Max(1f, image.VerticalResolution);
                    widthPt = image.Width * 72.0 / hres;
                    heightPt = image.Height * 72.0 / vres;
                    return widthPt > 0.5 && heightPt > 0.5;
                }
            }
            catch
            {
                return false;
            }
        }

        private static (double widthPt, double heightPt) ComputeInsertSizePtFromUniformWidth(
            double targetWidthCm, double aspectWidthOverHeight)
        {
            var widthPt = ImageArrangeService.CmToPoints(Math.Max(0.1, targetWidthCm));
            // Aspects at or below 0.001 are treated as 1 so the height cannot become huge or
            // infinite.
            var aspect = aspectWidthOverHeight > 0.001 ? aspectWidthOverHeight : 1.0;
            var heightPt = widthPt / aspect;
            return (widthPt, heightPt);
        }

        private static AnchorPoint ComputeAnchor(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            PictureImportOptions options)
        {
            // The default anchor is 1 cm from the slide's top-left corner.
            var margin = ImageArrangeService.CmToPoints(1);
            var left = margin;
            var top = margin;

            if (options?.PlaceBelowExistingPictures == true)
            {
                var existing = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
                // The Shapes collection is 1-based in the PowerPoint object model.
                for (var i = 1; i <= slide.Shapes.Count; i++)
                {
                    var shape = slide.Shapes[i];
                    if (ShapePictureHelper.IsArrangeTargetPicture(shape))
                        existing.Add(shape);
                }

                if (existing.Count > 0)
                {
                    // Example: pictures at Left 40 and 90 with bottoms at 280 and 150 pt give left
                    // 40 and top 280 pt plus the 1 cm margin.
                    left = existing.Min(s => s.Left);
                    top = existing.Max(s => s.Top + s.Height) + margin;
                }
            }

            return new AnchorPoint { Left = left, Top = top };
        }

        /// <summary>
        /// 依次选中图形：首个替换原选区，其余追加；失败时回退为按名称批量选中。
        /// </summary>
        private static void SelectShapes(IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> shapes)
        {
            if (shapes == null || shapes.Count == 0)
                return;

            try
            {
                ((dynamic)shapes[0]).Select();
                // Select(0) passes msoFalse for Replace, adding each later shape to the selection
                // started by the first.
                for (var i = 1; i < shapes.Count; i++)
                {
                    ((dynamic)shapes[i]).Select(0);
                }
            }
            catch
            {
                try
                {
                    var names = new object[shapes.Count];
                    for (var i = 0; i < shapes.Count; i++)
                        names[i] = shapes[i].Name;

                    // The Range is taken from the first shape's parent, so all shapes must sit on
                    // that same slide.
                    dynamic owner = shapes[0].Parent;
                    owner.Shapes.Range(names).Select();
                }
                catch
                {
                    // 选中失败不影响导入结果。
                }
            }
        }

        /// <summary>
        /// Deletes a shape, ignoring null and any error raised by the delete.
        /// </summary>
        private static void TryDeleteShapeSafe(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
                return;
            try
            {
                shape.Delete();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Top-left insertion point in points, produced by ComputeAnchor.
        /// </summary>
        private sealed class AnchorPoint
        {
            public double Left { get; set; }
            public double Top { get; set; }
        }

        /// <summary>
        /// 关闭统一宽度时，同一批像素尺寸一致的图片共享的原生尺寸（pt），避免逐张重复探测。
        /// </summary>
        private sealed class ImportSizeBatchHint
        {
            /// <summary>
            /// Pixel size used to match later files, while WidthPt and HeightPt hold the first
            /// file's native size in points.
            /// </summary>
            public int PixelWidth { get; set; }
            public int PixelHeight { get; set; }
            public double WidthPt { get; set; }
            public double HeightPt { get; set; }
        }
    }
}
