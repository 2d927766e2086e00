/*
 * Restores, exports, re-applies and compares the original image files that are kept in a picture
 * backup store for pictures and EMF objects on PowerPoint slides, and finds and activates
 * presentations for that store. Most public entry points first read the current selection through
 * one of two lookups: one requires a backup asset id tag and the other requires an arrangeable
 * picture. Each then resolves the asset id to a blob path through PictureVaultStore. A bitmap
 * restore adds a new embedded picture, moves id references and tags onto it, and only then deletes
 * the old shape. Afterwards calibration and crop state is cleared and the store is told that the
 * shape id changed. EMF blobs take a separate path that re-imports the vector file and deletes the
 * older parts that still carry the asset id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    /// <summary>将选中图片恢复为仓库原始像素图（丢弃标定/拉伸等当前显示结果）。</summary>
    internal static class PictureRestoreService
    {
        /// <summary>
        /// Office shape type values compared against the late-bound Type in IsPicture; a shape of
        /// either kind counts as a picture.
        /// </summary>
        private const int MsoPicture = 13;
        private const int MsoLinkedPicture = 11;
        /// <summary>
        /// Office tri-state values passed as positional arguments to AddPicture and
        /// Presentations.Open, where true is -1 rather than 1.
        /// </summary>
        private const int MsoTrue = -1;
        private const int MsoFalse = 0;

        /// <summary>将当前选中图片恢复为导入时保存的原始底片。</summary>
        public static bool TryRestoreSelectedToOrigin(Application app, out string message)
        {
            // Order of checks: a tagged selection, a non-blank asset id, a resolvable blob path,
            // and then the blob's integrity. Each failure returns its own localized message, so
            // the caller can show why the restore did not happen.
            message = null;
            if (!TryGetSelectedVaultTarget(app, out var slide, out var pic, out var readErr))
            {
                message = readErr;
                return false;
            }

            var assetId = PictureVaultTags.TryGetAssetId(pic);
            if (string.IsNullOrWhiteSpace(assetId))
            {
                message = UiLanguageStore.UiText(
                    "当前图片没有原始底片备份。请通过插件「导入图片」插入，或先执行一次标定以自动捕获备份。",
                    "No vault backup for this picture. Import via the add-in, or run calibrate once to capture a backup.");
                return false;
            }

            if (!PictureVaultStore.TryResolveBlobPath(assetId, out var blobPath))
            {
                message = UiLanguageStore.UiText("找不到备份文件，可能已被移动或清理。", "Backup file not found; it may have been moved or deleted.");
                return false;
            }

            if (!PictureVaultStore.VerifyBlobIntegrity(assetId, blobPath))
            {
                message = UiLanguageStore.UiText("备份文件校验失败，可能已损坏。", "Backup integrity check failed; the file may be corrupt.");
                return false;
            }

            Presentation presentation = null;
            // A failed Parent lookup leaves presentation null. The shape is still replaced and
            // tagged, but the store-level rebind and restore record further down are skipped.
            try { presentation = slide.Parent as Presentation; } catch { }

            // Vector blobs cannot be measured in pixels, so they branch off here before
            // TryGetImagePixelSize is called.
            if (PictureVaultEmfHelper.IsVectorMetafilePath(blobPath))
                return TryRestoreEmfToOrigin(presentation, slide, pic, assetId, blobPath, out message);

            if (!TryGetImagePixelSize(blobPath, out var srcW, out var srcH))
            {
                message = UiLanguageStore.UiText("无法读取备份图片尺寸。", "Could not read backup image dimensions.");
                return false;
            }

            // The old shape id is captured before replacement because AddPicture gives the new
            // shape a different id. Scale bar decorations are keyed by this id, so they are
            // deleted while it is still the live one.
            var docId = pic.Id;
            QuickScaleBarService.DeleteQuickScaleDecorationsForPicture(slide, docId);
            // The layout is computed from the old shape and the blob's pixel size. The replacement
            // is then placed at that left/top/width/height rather than at the current frame.
            var layout = PictureVaultEmfHelper.ResolveRestoreLayout(pic, blobPath, srcW, srcH);

            Shape replacement;
            try
            {
                // Exceptions from the replace, including COM errors from AddPicture, are turned
                // into a message. By the time they arrive, the replace helper has already removed
                // any half-added picture.
                replacement = ReplacePictureFromVaultAtLayout(slide, pic, blobPath, srcW, srcH,
                    layout.LeftPt, layout.TopPt, layout.WidthPt, layout.HeightPt);
            }
            catch (Exception ex)
            {
                message = UiLanguageStore.UiText("恢复原始图失败：", "Restore failed: ") + ex.Message;
                return false;
            }

            if (replacement == null)
            {
                message = UiLanguageStore.UiText("恢复原始图失败。", "Restore failed.");
                return false;
            }

            // The fresh picture carries the migrated tags. Calibration tags and the
            // pre-calibration asset tag are removed and crop is reset to zero, which leaves it in
            // the uncalibrated state. The asset id is written again explicitly.
            SemImageIntrinsicsTags.ClearCalibrationTags(replacement);
            ClearPictureCrop(replacement);
            PictureVaultTags.SetAssetId(replacement, assetId);
            ClearPrecalAssetTag(replacement);
            // The origin layout is recorded from the replacement's actual geometry after
            // insertion, not from the requested layout values.
            PictureVaultTags.SetOriginLayoutPt(replacement, replacement.Left, replacement.Top, replacement.Width, replacement.Height);
            if (presentation != null)
            {
                // The store is told that the old shape id now maps to the replacement's id before
                // the restore is recorded against the new shape.
                PictureVaultStore.RebindShapeAfterReplace(presentation, slide, docId, replacement.Id, assetId);
                PictureVaultStore.RecordRestoreToOrigin(presentation, slide, replacement, assetId);
            }
            // Selection is late-bound and best effort; a failed select does not turn a completed
            // restore into a failure.
            try { ((dynamic)replacement).Select(); } catch { }

            message = UiLanguageStore.UiText("已恢复为原始底片（未标定状态）。", "Restored to original backup (uncalibrated).");
            return true;
        }

        private static bool TryRestoreEmfToOrigin(Presentation presentation, Slide slide, Shape target,
            string assetId, string blobPath, out string message)
        {
            message = null;
            // Shapes without an import mode tag are treated as "metafile". The mode decides below
            // whether one shape or all restored shapes are bound to the asset.
            var mode = PictureVaultTags.TryGetEmfImportMode(target) ?? "metafile";
            var layout = PictureVaultEmfHelper.ResolveRestoreLayout(target, blobPath);
            var docId = target.Id;
            // Decorations tied to the old id are removed before re-import because the old shapes
            // are deleted further down and their id is not reused.
            QuickScaleBarService.DeleteQuickScaleDecorationsForPicture(slide, docId);

            var options = PictureImportStore.LoadOrDefault();
            // The re-import goes to the resolved layout using the saved import options. A null or
            // empty result aborts before anything on the slide is deleted.
            var restored = PictureImportService.RestoreEmfFromVaultAt(slide, blobPath,
                layout.LeftPt, layout.TopPt, layout.WidthPt, layout.HeightPt, mode, options);
            if (restored == null || restored.Count == 0)
            {
                message = UiLanguageStore.UiText("恢复 EMF 原始图失败。", "Failed to restore EMF original.");
                return false;
            }
            // An EMF restore may have left several top-level parts carrying this asset id. All of
            // them are removed once the re-import has produced shapes, which carry no asset id
            // yet, so no duplicates stay on the slide and a failed re-import leaves them in place.
            PictureVaultEmfHelper.DeleteTopLevelShapesWithAssetId(slide, assetId);

            if (presentation != null)
            {
                // In "separate_parts" mode every restored shape is bound to the asset. In any
                // other mode only the first shape is bound, and the old id is rebound to that
                // shape's id.
                if (string.Equals(mode, "separate_parts", StringComparison.OrdinalIgnoreCase))
                {
                    PictureVaultStore.BindAssetToShapes(presentation, slide, restored, assetId, mode, "restore_emf", layout);
                }
                else
                {
                    PictureVaultStore.BindAssetToShapes(presentation, slide, new List<Shape> { restored[0] }, assetId, mode, "restore_emf", layout);
                    PictureVaultStore.RebindShapeAfterReplace(presentation, slide, docId, restored[0].Id, assetId);
                }
                // The restore record and the final selection both use restored[0], so the first
                // returned shape stands for the whole restore.
                PictureVaultStore.RecordRestoreToOrigin(presentation, slide, restored[0], assetId);
            }

            try { ((dynamic)restored[0]).Select(); } catch { }
            message = UiLanguageStore.UiText("已恢复为原始 EMF 底片。", "Restored to original EMF backup.");
            return true;
        }

        /// <summary>将原始底片文件导出到用户指定位置。</summary>
        public static bool TryExportSelectedOrigin(Application app, out string message)
        {
            message = null;
            if (!TryGetSelectedVaultTarget(app, out _, out var pic, out var err))
            {
                message = err;
                return false;
            }

            var assetId = PictureVaultTags.TryGetAssetId(pic);
            // Export needs the blob to exist on disk, not just a resolvable path. Unlike restore,
            // no integrity check is made.
            if (string.IsNullOrWhiteSpace(assetId) || !PictureVaultStore.TryResolveBlobPath(assetId, out var blobPath) || !File.Exists(blobPath))
            {
                message = UiLanguageStore.UiText("当前图片没有可导出的原始底片。", "No original backup to export for this picture.");
                return false;
            }

            // A blob without an extension is offered as ".png", so the suggested name still has
            // one. For example, a path with no extension gives "original_XXXXXXXX.png".
            var ext = Path.GetExtension(blobPath);
            if (string.IsNullOrEmpty(ext))
                ext = ".png";

            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = UiLanguageStore.UiText("导出原始文件", "Export original file");
                dlg.Filter = "PNG|*.png|JPEG|*.jpg;*.jpeg|TIFF|*.tif;*.tiff|所有文件|*.*";
                // At most the first eight characters of the asset id go into the suggested name.
                // An id shorter than eight characters is used whole, so Substring never runs past
                // the end.
                dlg.FileName = $"original_{assetId.Substring(0, Math.Min(8, assetId.Length))}{ext}";
                dlg.OverwritePrompt = true;
                // Cancelling returns false with a null message, which lets a caller tell a cancel
                // apart from an error that carries text.
                if (dlg.ShowDialog() != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.FileName))
                {
                    message = null;
                    return false;
                }

                // Overwrite is allowed because the dialog has already asked about existing files.
                // Copy errors are not caught here and reach the caller.
                File.Copy(blobPath, dlg.FileName, true);
            }

            message = UiLanguageStore.UiText("原始文件已导出。", "Original file exported.");
            return true;
        }

        /// <summary>在资源管理器中打开与当前选中对象关联的仓库文件夹或 blob 所在目录。</summary>
        public static void OpenVaultFolderInExplorer(Application app)
        {
            // Three-step fallback: reveal the blob file itself, then open its shard folder, then
            // open the store root.
            if (app != null && TryGetSelectedVaultTarget(app, out _, out var pic, out _) && pic != null)
            {
                var assetId = PictureVaultTags.TryGetAssetId(pic);
                if (!string.IsNullOrWhiteSpace(assetId) &&
                    PictureVaultStore.TryResolveBlobPath(assetId, out var blobPath) &&
                    File.Exists(blobPath))
                {
                    TryRevealInExplorer(blobPath);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(assetId))
                {
                    var root = PictureVaultStore.GetEffectiveVaultRoot();
                    // The shard folder is named after the first two characters of the asset id.
                    // For example, an id starting "ab" gives root\blobs\ab; an id shorter than two
                    // characters uses "00".
                    var shard = assetId.Length >= 2 ? assetId.Substring(0, 2) : "00";
                    var shardDir = Path.Combine(root, "blobs", shard);
                    if (Directory.Exists(shardDir))
                    {
                        TryOpenFolderInExplorer(shardDir);
                        return;
                    }
                }
            }

            var rootFallback = PictureVaultStore.GetEffectiveVaultRoot();
            // The root is created before opening it because TryOpenFolderInExplorer silently does
            // nothing for a missing folder.
            Directory.CreateDirectory(rootFallback);
            TryOpenFolderInExplorer(rootFallback);
        }

        /// <summary>判断演示文稿能否定位：已打开（按文档指纹或路径匹配）或文件仍存在。</summary>
        public static bool CanOpenPresentation(Application app, string pptxPath, string documentGuid)
        {
            if (app == null)
                return false;
            // An open presentation that matches the document guid wins. If there is none, a
            // non-blank path is checked against open presentations and then against the file
            // system.
            if (!string.IsNullOrWhiteSpace(documentGuid) &&
                TryFindPresentationByDocumentGuid(app, documentGuid) != null)
                return true;
            if (string.IsNullOrWhiteSpace(pptxPath))
                return false;
            if (TryFindPresentationByPath(app, pptxPath) != null)
                return true;
            return File.Exists(pptxPath);
        }

        /// <summary>调出 PowerPoint 窗口并定位到指定页；优先匹配仓库文档指纹。</summary>
        public static bool TryOpenPresentation(Application app, string pptxPath, string documentGuid,
            int? gotoSlideIndex, out string message)
        {
            message = null;
            if (app == null)
            {
                message = "PowerPoint 未就绪。";
                return false;
            }

            // Guid matching is tried before path matching, so a presentation that was renamed or
            // moved since the path was stored can still be found while it is open.
            var pres = TryFindPresentationByDocumentGuid(app, documentGuid)
                       ?? TryFindPresentationByPath(app, pptxPath);

            if (pres == null && !string.IsNullOrWhiteSpace(pptxPath) && File.Exists(pptxPath))
            {
                try
                {
                    // Arguments follow Open's FileName, ReadOnly, Untitled, WithWindow order, so
                    // the file is opened read-only, under its own name, in a window. This only
                    // happens when no open presentation matched.
                    pres = ((dynamic)app).Presentations.Open(pptxPath,
                        MsoTrue,
                        MsoFalse,
                        MsoTrue);
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    return false;
                }
            }

            if (pres == null)
            {
                message = UiLanguageStore.UiText("找不到可打开的演示文稿。请确认 PPT 已保存且未被移动，或先在 PowerPoint 中打开该文件。",
                    "Could not open the presentation. Save the file, ensure it exists on disk, or open it in PowerPoint first.");
                return false;
            }

            try
            {
                app.Activate();
                // Presentation windows are one-based; a presentation with no window skips window
                // activation.
                if (pres.Windows.Count > 0)
                    pres.Windows[1].Activate();
                // Slide indexes are one-based, so zero or negative values are treated as "don't
                // navigate". Navigation uses the application's active window after activation.
                if (gotoSlideIndex.HasValue && gotoSlideIndex.Value >= 1)
                {
                    var view = app.ActiveWindow.View;
                    view.GotoSlide(gotoSlideIndex.Value);
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            return true;
        }

        private static Presentation TryFindPresentationByDocumentGuid(Application app, string documentGuid)
        {
            if (app == null || string.IsNullOrWhiteSpace(documentGuid))
                return null;
            try
            {
                // Presentations are indexed from 1 to Count inclusive. Any COM failure during the
                // loop abandons the whole search and returns null.
                var n = app.Presentations.Count;
                for (var i = 1; i <= n; i++)
                {
                    var pres = app.Presentations[i];
                    // Each open presentation's guid comes from the document helper and is compared
                    // case-insensitively, so guid text in upper or lower case matches alike.
                    if (string.Equals(PictureDocumentVaultHelper.GetOrCreateDocumentGuid(pres), documentGuid,
                            StringComparison.OrdinalIgnoreCase))
                        return pres;
                }
            }
            catch { }

            return null;
        }

        private static Presentation TryFindPresentationByPath(Application app, string pptxPath)
        {
            if (app == null || string.IsNullOrWhiteSpace(pptxPath))
                return null;
            try
            {
                var n = app.Presentations.Count;
                for (var i = 1; i <= n; i++)
                {
                    var pres = app.Presentations[i];
                    string full = null;
                    // A presentation whose FullName cannot be read gets a null path, which never
                    // matches, and the loop goes on to the next one.
                    try { full = pres.FullName; } catch { }
                    if (PresentationPathsEqual(full, pptxPath))
                        return pres;
                }
            }
            catch { }

            return null;
        }

        private static bool PresentationPathsEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;
            // A plain case-insensitive match is tried first. Then both paths are normalized, so
            // relative forms and forms with ".." that point to the same file compare equal.
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                var fa = Path.GetFullPath(left);
                var fb = Path.GetFullPath(right);
                return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // When GetFullPath throws, only the file names are compared. In that fallback
                // "a\deck.pptx" and "b\deck.pptx" count as equal.
                return string.Equals(Path.GetFileName(left), Path.GetFileName(right), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>将底片命中的仓库贴回当前选中的幻灯片图片（位图沿用选中图片的位置与尺寸；矢量底片恢复全量矢量）。</summary>
        public static bool TryApplyAssetToSelection(Application app, string assetId, out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(assetId) || !PictureVaultStore.TryResolveBlobPath(assetId, out var blobPath) || !File.Exists(blobPath))
            {
                message = "底片文件不存在。";
                return false;
            }

            // Vector blobs are handed to the full restore of the current selection instead of the
            // bitmap paste-back below.
            if (PictureVaultEmfHelper.IsVectorMetafilePath(blobPath))
                return TryRestoreSelectedToOrigin(app, out message);

            if (!TryGetSelectedArrangePicture(app, out var slide, out var pic, out var err))
            {
                message = err;
                return false;
            }

            if (!TryGetImagePixelSize(blobPath, out var srcW, out var srcH))
            {
                message = "无法读取底片尺寸。";
                return false;
            }

            Presentation presentation = null;
            try { presentation = slide.Parent as Presentation; } catch { }

            var oldDocumentId = pic.Id;
            Shape newPic;
            try
            {
                // The blob takes the selected picture's current frame exactly, whatever the blob's
                // aspect ratio. Unlike restore, crop and origin layout are left untouched.
                newPic = ReplacePictureFromVaultAtLayout(slide, pic, blobPath, srcW, srcH,
                    pic.Left, pic.Top, pic.Width, pic.Height);
            }
            catch (Exception ex)
            {
                message = "贴回失败：" + ex.Message;
                return false;
            }

            if (newPic == null)
            {
                message = "贴回失败。";
                return false;
            }

            SemImageIntrinsicsTags.ClearCalibrationTags(newPic);
            PictureVaultTags.SetAssetId(newPic, assetId);
            ClearPrecalAssetTag(newPic);
            if (presentation != null)
            {
                PictureVaultStore.RebindShapeAfterReplace(presentation, slide, oldDocumentId, newPic.Id, assetId);
                PictureVaultStore.RecordRestoreToOrigin(presentation, slide, newPic, assetId);
            }
            try { ((dynamic)newPic).Select(); } catch { }
            message = "已将底片贴回选中图片。";
            return true;
        }

        /// <summary>将底片作为新对象插入当前幻灯片（EMF 全量导入；位图置入底片仓库导出文件）。</summary>
        public static bool TryInsertAssetOntoSlide(Application app, string assetId, out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(assetId) || !PictureVaultStore.TryResolveBlobPath(assetId, out var blobPath) || !File.Exists(blobPath))
            {
                message = "底片文件不存在。";
                return false;
            }

            if (app == null)
            {
                message = "未能获取 PowerPoint。";
                return false;
            }

            if (ShapePictureHelper.TryGetUiDocumentWindow(app)?.View?.Slide == null)
            {
                message = "请先打开演示文稿并选中一张幻灯片。";
                return false;
            }

            var options = PictureImportStore.LoadOrDefault();
            // This only changes the loaded options object, so the inserted asset keeps the
            // position the import gives it rather than being arranged.
            options.ArrangeAfterImport = false;
            try
            {
                if (PictureVaultEmfHelper.IsVectorMetafilePath(blobPath))
                {
                    PictureImportService.ImportEmfToActiveSlide(app,
                        new[] { blobPath }, options, options.DefaultEmfCombineMode);
                }
                else
                {
                    PictureImportService.ImportToActiveSlide(app, new[] { blobPath }, options, null);
                }

                // The asset is tagged onto whatever shapes are selected after the import; any
                // tagging failure is swallowed and the insert is still reported as successful.
                TryTagLastInsertedWithAsset(app, assetId);
                message = "已将底片插入当前幻灯片。";
                return true;
            }
            catch (Exception ex)
            {
                message = "插入失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>当前选中的图片是否为可进行底片排版/对照的目标图（不含 EMF 组合）。</summary>
        public static bool HasSelectedArrangePicture(Application app)
        {
            return TryGetSelectedArrangePicture(app, out _, out _, out _);
        }

        private static void TryTagLastInsertedWithAsset(Application app, string assetId)
        {
            if (app?.ActiveWindow?.Selection == null || string.IsNullOrWhiteSpace(assetId))
                return;
            try
            {
                var sel = app.ActiveWindow.Selection;
                // Only a shape selection is tagged. Text or slide selections return without
                // change.
                if (sel.Type != PpSelectionType.ppSelectionShapes)
                    return;
                Presentation presentation = null;
                Slide slide = null;
                try
                {
                    slide = (Slide)app.ActiveWindow.View.Slide;
                    presentation = slide?.Parent as Presentation;
                }
                catch { }

                var shapes = new List<Shape>();
                for (var i = 1; i <= sel.ShapeRange.Count; i++)
                    shapes.Add(sel.ShapeRange[i]);
                if (shapes.Count == 0)
                    return;

                // With both slide and presentation known, the asset is bound through the store.
                // Otherwise each shape just receives the asset id tag.
                if (presentation != null && slide != null)
                    PictureVaultStore.BindAssetToShapes(presentation, slide, shapes, assetId, null, "vault_insert");
                else
                {
                    foreach (var s in shapes)
                        PictureVaultTags.SetAssetId(s, assetId);
                }
            }
            catch { }
        }

        /// <summary>在选中图片旁放置底片对照（仅位图）；矢量底片不支持对照。</summary>
        public static bool TryPlaceCompareBesideSelection(Application app, string assetId, out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(assetId) || !PictureVaultStore.TryResolveBlobPath(assetId, out var blobPath) || !File.Exists(blobPath))
            {
                message = "底片文件不存在。";
                return false;
            }

            if (!PictureVaultStore.IsRasterImagePath(blobPath))
            {
                message = "对照目前仅支持位图底片。";
                return false;
            }

            if (!TryGetSelectedArrangePicture(app, out var slide, out var pic, out var err))
            {
                message = err;
                return false;
            }

            try
            {
                // The gap is 8% of the picture width, and the copy goes to the left unless that
                // would start off the slide edge. For example, Left 50 and Width 200 give a gap of
                // 16 and newLeft -166, so the copy moves right to 266.
                var gap = pic.Width * 0.08f;
                var newLeft = pic.Left - pic.Width - gap;
                if (newLeft < 0f)
                    newLeft = pic.Left + pic.Width + gap;

                // AddPicture is late-bound with LinkToFile false and SaveWithDocument true, so the
                // compare copy is embedded at the same top and size as the selected picture.
                var cmp = (Shape)((dynamic)slide).Shapes.AddPicture(
                    blobPath,
                    false,
                    true,
                    newLeft,
                    pic.Top,
                    pic.Width,
                    pic.Height);
                // The compare copy is named and tagged with the asset id but is not bound in the
                // store, so it gets no origin layout record.
                cmp.Name = "VaultCompare";
                PictureVaultTags.SetAssetId(cmp, assetId);
                message = "已在旁放置底片对照。";
                return true;
            }
            catch (Exception ex)
            {
                message = "对照失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The first shape in selection order that is a picture and an arrange target is returned;
        /// an asset id is not required. Groups never qualify here.
        /// </summary>
        private static bool TryGetSelectedArrangePicture(Application app, out Slide slide, out Shape pic, out string error)
        {
            slide = null;
            pic = null;
            error = null;
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                error = "请先打开幻灯片并选中一张图片。";
                return false;
            }

            slide = (Slide)app.ActiveWindow.View.Slide;
            var sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes)
            {
                error = "请选中一张图片。";
                return false;
            }

            for (var i = 1; i <= sel.ShapeRange.Count; i++)
            {
                var s = sel.ShapeRange[i];
                if (IsPicture(s) && ShapePictureHelper.IsArrangeTargetPicture(s))
                {
                    pic = s;
                    return true;
                }
            }

            error = "请选中一张图片。";
            return false;
        }

        private static void TryOpenFolderInExplorer(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                return;
            try
            {
                Process.Start("explorer.exe", folderPath);
            }
            catch { }
        }

        private static void TryRevealInExplorer(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return;
            try
            {
                // "/select," makes Explorer open the containing folder with the file highlighted.
                // The path is quoted so that spaces survive; if the start fails, the folder alone
                // is opened.
                Process.Start("explorer.exe", "/select,\"" + filePath + "\"");
            }
            catch
            {
                TryOpenFolderInExplorer(Path.GetDirectoryName(filePath));
            }
        }

        private static void ClearPrecalAssetTag(Shape shape)
        {
            if (shape?.Tags == null)
                return;
            // Tags are walked from the end so that deleting one does not shift the indexes still
            // to be visited. Only the first matching tag is removed, and errors on single tags are
            // skipped.
            for (var i = shape.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(shape.Tags.Name(i), "EVNERIA_PRECAL_ASSET_ID", StringComparison.OrdinalIgnoreCase))
                    {
                        shape.Tags.Delete(shape.Tags.Name(i));
                        break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Unlike the arrange lookup, this lookup requires an asset id and also accepts groups and
        /// separately imported EMF parts. It returns the first qualifying shape in selection order.
        /// </summary>
        private static bool TryGetSelectedVaultTarget(Application app, out Slide slide, out Shape target, out string error)
        {
            slide = null;
            target = null;
            error = null;
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                error = UiLanguageStore.UiText("请先打开幻灯片并选中一张图片或 EMF 组合。", "Open a slide and select a picture or EMF group.");
                return false;
            }

            slide = (Slide)app.ActiveWindow.View.Slide;
            var sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes)
            {
                error = UiLanguageStore.UiText("请选中一张图片或 EMF 对象。", "Select a picture or EMF object.");
                return false;
            }

            for (var i = 1; i <= sel.ShapeRange.Count; i++)
            {
                var s = sel.ShapeRange[i];
                if (IsVaultRestoreTarget(s))
                {
                    target = s;
                    return true;
                }
            }

            error = UiLanguageStore.UiText("选区中未找到带原始底片备份的对象。", "No vault-backed picture or EMF object in the selection.");
            return false;
        }

        private static bool IsVaultRestoreTarget(Shape shape)
        {
            // A shape with an asset id qualifies as an arrangeable picture, as any group, or as a
            // shape tagged with the "separate_parts" import mode.
            if (shape == null || string.IsNullOrWhiteSpace(PictureVaultTags.TryGetAssetId(shape)))
                return false;
            if (IsPicture(shape) && ShapePictureHelper.IsArrangeTargetPicture(shape))
                return true;
            if (IsGroupShape(shape))
                return true;
            return string.Equals(PictureVaultTags.TryGetEmfImportMode(shape), "separate_parts", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsGroupShape(Shape shape)
        {
            // 6 is the Office group shape type value; shapes whose Type cannot be read count as
            // non-groups.
            try { return (int)((dynamic)shape).Type == 6; }
            catch { return false; }
        }

        private static bool TryGetSelectedPicture(Application app, out Slide slide, out Shape pic, out string error)
        {
            // Same result as TryGetSelectedVaultTarget: the returned "picture" may also be a group
            // or an EMF part.
            return TryGetSelectedVaultTarget(app, out slide, out pic, out error);
        }

        private static Shape ReplacePictureFromVault(Slide slide, Shape oldPic, string imagePath, int srcW, int srcH)
        {
            // The height follows the blob's aspect ratio at the old width. For example, an old
            // width of 300pt with an 800×600 blob gives 300 × 600/800 = 225pt.
            return ReplacePictureFromVaultAtLayout(slide, oldPic, imagePath, srcW, srcH,
                oldPic.Left, oldPic.Top, oldPic.Width, (float)(oldPic.Width * ((double)srcH / srcW)));
        }

        private static Shape ReplacePictureFromVaultAtLayout(Slide slide, Shape oldPic, string imagePath,
            int srcW, int srcH, float left, float top, float widthPt, float heightPt)
        {
            var oldDocumentId = oldPic.Id;
            // The new picture is embedded (not linked) and added before the old one is removed, so
            // references and tags can be moved while both shapes exist.
            var newPic = (Shape)((dynamic)slide).Shapes.AddPicture(imagePath, MsoFalse, MsoTrue, left, top, widthPt, heightPt);
            try
            {
                // Id references on the slide are rebound and tags migrated before the old shape is
                // deleted. If any of the three steps throws, the new picture is removed and the
                // exception is rethrown to the caller.
                SemShapeTagRebindHelper.RebindEvneriaPictureIdReferences(slide, oldDocumentId, newPic.Id);
                PictureVaultTags.MigrateVaultTags(oldPic, newPic);
                oldPic.Delete();
                return newPic;
            }
            catch
            {
                try { newPic.Delete(); } catch { }
                throw;
            }
        }

        private static void ClearPictureCrop(Shape pic)
        {
            if (pic == null)
                return;
            try
            {
                // All four crop edges are reset to zero; a shape without picture formatting is
                // left unchanged.
                var pf = pic.PictureFormat;
                pf.CropLeft = 0f;
                pf.CropRight = 0f;
                pf.CropTop = 0f;
                pf.CropBottom = 0f;
            }
            catch { }
        }

        private static bool TryGetImagePixelSize(string path, out int width, out int height)
        {
            width = 0;
            height = 0;
            try
            {
                // The image is loaded fully to read its size and disposed right away. Unreadable
                // files and zero dimensions both yield false with width and height reported as
                // zero.
                using (var img = Image.FromFile(path))
                {
                    width = img.Width;
                    height = img.Height;
                    return width > 0 && height > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPicture(Shape s)
        {
            if (s == null)
                return false;
            try
            {
                // Type is read through late binding; any failure, including a released COM object,
                // counts as not a picture.
                var t = (int)((dynamic)s).Type;
                return t == MsoPicture || t == MsoLinkedPicture;
            }
            catch
            {
                return false;
            }
        }
    }
}
