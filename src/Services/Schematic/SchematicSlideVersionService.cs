/*
 * Keeps per-slide saved versions of the active PowerPoint slide and lets the user list, save,
 * restore, compare, delete and export them. Each version is a one-slide pptx made by copying the
 * slide through the clipboard into a temporary presentation, plus a PNG thumbnail and a JSON shape
 * summary, all listed in an index kept by SchematicSlideVersionStore under a document GUID and
 * slide ID. Every public entry first resolves the active slide, then hydrates the local cache from
 * data embedded in the presentation; every change writes the index back into the presentation
 * through SchematicSlideVersionEmbedStore. Restoring saves an automatic version first, then clears
 * the slide and pastes the archived shapes. Overlay comparison adds a tagged, semi-transparent
 * picture that is removed once its dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// 当前页「页片存档」：ActivePresentation 当前幻灯片副本 + 摘要 + 缩略图 + 索引（SlideVersionStore）。
    /// </summary>
    internal static class SchematicSlideVersionService
    {
        /// <summary>
        /// SaveCurrentVersion refuses a slide above this count, so a slide with 280 shapes is saved
        /// and one with 281 throws.
        /// </summary>
        public const int MaxShapesPerSlide = 280;
        /// <summary>
        /// ClearOverlay and FindOverlayShape match shapes by this tag name alone,
        /// case-insensitively; the tag's value is never read.
        /// </summary>
        public const string OverlayTagName = "EVNERIA_SLIDE_VER_OVERLAY";
        /// <summary>
        /// PowerPoint's ppSaveAsOpenXMLPresentation value, so SaveAs writes the archive as a .pptx
        /// file.
        /// </summary>
        private const int PpSaveAsOpenXmlPresentation = 24;
        /// <summary>
        /// MsoTriState values passed through dynamic COM calls, where -1 means true and 0 means
        /// false.
        /// </summary>
        private const int MsoTrue = -1;
        private const int MsoFalse = 0;

        /// <summary>
        /// Hydrates the cache before the form opens, so the dialog lists versions embedded in the
        /// presentation even on a machine that has no local cache yet; the form is disposed when
        /// the modal dialog returns.
        /// </summary>
        public static void RunManagerDialog(Application app)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));
            ResolveContext(app, out Slide slide, out string docGuid, out int slideId);
            EnsureHydrated((((_Slide)slide).Parent as Presentation), docGuid, slideId);
            using (var form = new SchematicSlideVersionForm(app, docGuid, slideId, slide))
                OfficeModalHelper.ShowDialog(form, null);
        }

        public static List<SchematicSlideVersionInfo> ListVersions(Application app)
        {
            ResolveContext(app, out Slide slide, out string docGuid, out int slideId);
            EnsureHydrated((((_Slide)slide).Parent as Presentation), docGuid, slideId);
            // The index is read only after hydration, so versions carried in the presentation file
            // are included.
            return SchematicSlideVersionStore.LoadIndex(docGuid, slideId);
        }

        /// <param name="confirmEvictOldest">
        /// 为 false 时跳过「满 8 版删最旧」确认（例如恢复前自动存版）。
        /// </param>
        /// <summary>成功保存返回新版本；若用户在弹窗选择不存则返回 null。</summary>
        public static SchematicSlideVersionInfo SaveCurrentVersion(Application app, string note, bool isAutoBeforeRestore = false,
            bool confirmEvictOldest = true)
        {
            ResolveContext(app, out Slide slide, out string docGuid, out int slideId);
            Presentation presentation = ((_Slide)slide).Parent as Presentation;
            EnsureHydrated(presentation, docGuid, slideId);

            // CountShapes returns 0 when COM access fails, so an unreadable slide is reported as
            // having no shapes.
            int shapeCount = CountShapes(slide);
            if (shapeCount < 1)
                throw new InvalidOperationException("当前页没有可保存的形状。");
            if (shapeCount > MaxShapesPerSlide)
                throw new InvalidOperationException(string.Format(
                    CultureInfo.CurrentCulture,
                    "当前页形状过多（{0} 个，上限 {1}），无法可靠存档。请减少对象后再试。",
                    shapeCount, MaxShapesPerSlide));

            var existing = SchematicSlideVersionStore.LoadIndex(docGuid, slideId);
            // When the index is already full, the version with the earliest CreatedUtc is evicted
            // first; declining the prompt returns null before anything is written.
            if (existing.Count >= SchematicSlideVersionStore.MaxVersionsPerSlide)
            {
                SchematicSlideVersionInfo oldest = existing.OrderBy(v => v.CreatedUtc).First();
                if (confirmEvictOldest &&
                    MessageBox.Show(string.Format(
                            CultureInfo.CurrentCulture,
                            "本页已存满 {0} 版。继续将删除最旧一版：\n{1}\n\n是否继续？",
                            SchematicSlideVersionStore.MaxVersionsPerSlide,
                            FormatVersionCaption(oldest)),
                        "FireLorvara",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                    return null;
                // Deleting here also rewrites the embedded copy, so the presentation never holds
                // more versions than the index.
                DeleteVersionCore(presentation, docGuid, slideId, oldest.Id);
            }

            // Measured after any eviction but before the new files exist. The limit is 40 × 1024 ×
            // 1024 = 41,943,040 bytes, and automatic pre-restore saves skip this prompt so a
            // restore cannot stop here.
            long estAfter = EstimateSlideVersionsBytes(docGuid, slideId);
            if (estAfter > 40L * 1024 * 1024 && !isAutoBeforeRestore &&
                MessageBox.Show(string.Format(
                        CultureInfo.CurrentCulture,
                        "本页版本缓存已约 {0}。继续存版会使文稿更大。\n建议先删除旧版。是否仍要存？",
                        FormatBytes(estAfter)),
                    "FireLorvara",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Exclamation) != DialogResult.Yes)
                return null;

            // The ID is a 17-digit UTC timestamp to the millisecond, an underscore and 6 hex
            // characters of a new GUID, 24 characters in all. The timestamp prefix makes IDs sort
            // by creation time as strings, and the suffix keeps two saves in the same millisecond
            // apart.
            string id = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "_" +
                        Guid.NewGuid().ToString("N").Substring(0, 6);
            string dir = SchematicSlideVersionStore.CreateVersionFolder(docGuid, slideId, id);
            string pptxPath = Path.Combine(dir, "slide.pptx");
            string thumbPath = Path.Combine(dir, "thumb.png");

            // Archive failures throw and abort the save, while thumbnail failures are swallowed,
            // so a version can be indexed without a thumbnail file.
            SaveSlideAsArchive(app, slide, pptxPath);
            TryExportThumb(slide, thumbPath);

            // The summary comes from the live slide. It is compared with the newest entry of a
            // freshly reloaded index, so a version evicted above is never used as the "previous"
            // one.
            SchematicSlideVersionSummary cur = SchematicSlideVersionSnapshot.Capture(slide);
            string summaryJson = SchematicSlideVersionSnapshot.ToJson(cur);
            SchematicSlideVersionInfo prev = SchematicSlideVersionStore.LoadIndex(docGuid, slideId)
                .OrderByDescending(x => x.CreatedUtc).FirstOrDefault();
            string changeVsPrev = "";
            if (prev != null)
            {
                SchematicSlideVersionSummary oldSum =
                    SchematicSlideVersionSnapshot.FromJson(prev.SummaryJson);
                SchematicSlideVersionDiff df =
                    SchematicSlideVersionSnapshot.Diff(oldSum, cur, "上一版", "本版");
                changeVsPrev = df.ShortText;
            }
            else
            {
                // With no earlier version there is nothing to diff, so the change text is simply
                // the first-version label.
                changeVsPrev = "首版";
            }

            // An empty or whitespace note becomes "恢复前" for automatic saves, or the local time
            // formatted to the minute for manual ones.
            string n = (note ?? "").Trim();
            if (string.IsNullOrEmpty(n))
                n = isAutoBeforeRestore ? "恢复前" : DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);

            // ThumbPath is recorded even if the thumbnail export failed, so readers must check
            // that the file exists.
            var info = new SchematicSlideVersionInfo
            {
                Id = id,
                CreatedUtc = DateTime.UtcNow,
                Note = n,
                ShapeCount = cur.ShapeCount,
                PictureCount = cur.PictureCount,
                TextCount = cur.TextCount,
                SummaryJson = summaryJson,
                ChangeVsPrevious = changeVsPrev,
                IsAutoBeforeRestore = isAutoBeforeRestore,
                ThumbPath = thumbPath,
                SlidePptxPath = pptxPath,
                IsEmbeddedInPresentation = true
            };

            // The index is reloaded and the new entry inserted at position 0, keeping newest
            // first, before saving and applying the per-slide limit with the new ID.
            var list = SchematicSlideVersionStore.LoadIndex(docGuid, slideId);
            list.Insert(0, info);
            SchematicSlideVersionStore.SaveIndex(docGuid, slideId, list);
            SchematicSlideVersionStore.EnforceMaxVersions(docGuid, slideId, id);
            // This writes into the open presentation only; the versions travel with the file once
            // the user saves the PPT. It throws if the presentation cannot be resolved.
            PersistEmbed(presentation, docGuid, slideId);
            return info;
        }

        /// <summary>
        /// Returns false when the user declines. It throws when the ID is blank, when the ID is not
        /// in the index, or when its archive file is missing.
        /// </summary>
        public static bool RestoreVersion(Application app, string versionId, IWin32Window owner = null)
        {
            if (string.IsNullOrWhiteSpace(versionId))
                throw new ArgumentException("版本 Id 无效。", nameof(versionId));
            ResolveContext(app, out Slide slide, out string docGuid, out int slideId);
            EnsureHydrated((((_Slide)slide).Parent as Presentation), docGuid, slideId);
            SchematicSlideVersionInfo v = SchematicSlideVersionStore.LoadIndex(docGuid, slideId)
                .FirstOrDefault(x => string.Equals(x.Id, versionId, StringComparison.OrdinalIgnoreCase));
            if (v == null || !File.Exists(v.SlidePptxPath))
                throw new FileNotFoundException("找不到该版本的存档文件。");

            if (MessageBox.Show(owner,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        "将用「{0}」替换当前页全部形状。\n恢复前会自动再存一版「恢复前」。\n\n是否继续？",
                        FormatVersionCaption(v)),
                    "FireLorvara",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
                return false;

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // Before the shapes are replaced, a page that has shapes is saved as an automatic version
            // with the eviction prompt turned off. If the page is full at 8 versions, the oldest
            // is removed without asking. Because the size prompt is skipped too, the restore never
            // stops halfway. The archive is restored from a temp copy, so an eviction cannot remove it.
            string archiveCopy = Path.Combine(Path.GetTempPath(), "yh-lorvara-slide-ver-" + Guid.NewGuid().ToString("N") + ".pptx");
            // The temp copy is deleted in the finally block whether the restore succeeds or
            // throws.
            File.Copy(v.SlidePptxPath, archiveCopy, true);
            try
            {
                // An empty slide is not auto-saved, because SaveCurrentVersion throws on zero
                // shapes and would block the restore.
                if (CountShapes(slide) >= 1)
                    SaveCurrentVersion(app, "恢复前", true, false);
                ReplaceSlideShapesFromArchive(app, slide, archiveCopy);
            }
            finally
            {
                try { File.Delete(archiveCopy); } catch { /* ignore */ }
            }
            return true;
        }

        public static void DeleteVersion(Application app, string versionId)
        {
            ResolveContext(app, out Slide slide, out string docGuid, out int slideId);
            Presentation presentation = ((_Slide)slide).Parent as Presentation;
            EnsureHydrated(presentation, docGuid, slideId);
            DeleteVersionCore(presentation, docGuid, slideId, versionId);
        }

        public static void UpdateNote(Application app, string versionId, string note)
        {
            ResolveContext(app, out Slide slide, out string docGuid, out int slideId);
            Presentation presentation = ((_Slide)slide).Parent as Presentation;
            EnsureHydrated(presentation, docGuid, slideId);
            SchematicSlideVersionStore.UpdateNote(docGuid, slideId, versionId, note);
            PersistEmbed(presentation, docGuid, slideId);
        }

        /// <summary>
        /// Picks one of four texts: no versions; embedded with the presentation saved on disk;
        /// embedded but the presentation never saved to a file; or local cache only. The count is
        /// shown against MaxVersionsPerSlide, e.g. "3/{max}", with the size from
        /// EstimateSlideVersionsBytes.
        /// </summary>
        public static string DescribeStorageStatus(Presentation presentation, string docGuid, int slideId)
        {
            int n = SchematicSlideVersionStore.LoadIndex(docGuid, slideId).Count;
            // The embedded check is per slide ID, so other slides' embedded versions do not count.
            bool inPptx = presentation != null && SchematicSlideVersionEmbedStore.HasEmbeddedSlide(presentation, slideId);
            string presPath = PictureDocumentVaultHelper.TryGetPresentationPath(presentation);
            bool onDisk = !string.IsNullOrWhiteSpace(presPath) && File.Exists(presPath);
            if (n == 0)
                return "本页尚无版本 · 存版将写入文稿（保存 PPT 后可换机带走）";
            if (inPptx && onDisk)
                return string.Format(CultureInfo.CurrentCulture,
                    "本页 {0}/{1} 版 · 约 {2} · 已嵌入文稿 · 请记得保存 PPT",
                    n, SchematicSlideVersionStore.MaxVersionsPerSlide,
                    FormatBytes(EstimateSlideVersionsBytes(docGuid, slideId)));
            if (inPptx)
                return string.Format(CultureInfo.CurrentCulture,
                    "本页 {0}/{1} 版 · 约 {2} · 已嵌入（文稿未保存到磁盘）",
                    n, SchematicSlideVersionStore.MaxVersionsPerSlide,
                    FormatBytes(EstimateSlideVersionsBytes(docGuid, slideId)));
            return string.Format(CultureInfo.CurrentCulture,
                "本页 {0}/{1} 版 · 约 {2} · 仅本机缓存",
                n, SchematicSlideVersionStore.MaxVersionsPerSlide,
                FormatBytes(EstimateSlideVersionsBytes(docGuid, slideId)));
        }

        /// <summary>
        /// Does nothing for a null presentation. It first fills the local cache from data embedded
        /// in the presentation, then tries to move existing local data into the presentation;
        /// migration errors are swallowed so reading can still proceed.
        /// </summary>
        private static void EnsureHydrated(Presentation presentation, string docGuid, int slideId)
        {
            if (presentation == null)
                return;
            SchematicSlideVersionEmbedStore.TryHydrateCacheFromPresentation(presentation, docGuid, slideId);
            try
            {
                SchematicSlideVersionEmbedStore.TryMigrateAppDataIntoPresentationIfEmpty(presentation, docGuid, slideId);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Unlike EnsureHydrated, a null presentation is an error here, because a change that
        /// cannot be embedded would exist only in the local cache.
        /// </summary>
        private static void PersistEmbed(Presentation presentation, string docGuid, int slideId)
        {
            if (presentation == null)
                throw new InvalidOperationException("无法写入文稿嵌入：演示文稿无效。");
            SchematicSlideVersionEmbedStore.WriteSlideVersionsToPresentation(presentation, docGuid, slideId);
        }

        /// <summary>
        /// Deletes from the local store first, then refreshes the embedded copy; with a null
        /// presentation only the local store changes.
        /// </summary>
        private static void DeleteVersionCore(Presentation presentation, string docGuid, int slideId, string versionId)
        {
            SchematicSlideVersionStore.DeleteVersion(docGuid, slideId, versionId);
            if (presentation != null)
                PersistEmbed(presentation, docGuid, slideId);
        }

        /// <summary>
        /// 96 DPI matches the thumbnail resolution; the caller owns the returned temp file and must
        /// delete it.
        /// </summary>
        public static string ExportCurrentThumbTemp(Slide slide)
        {
            return ExportSlidePreviewTemp(slide, 96);
        }

        /// <summary>
        /// The DPI is clamped to 72–300 in ExportSlidePreviewTemp, so 600 exports at 300.
        /// </summary>
        public static string ExportCurrentHdTemp(Slide slide, int dpi = 220)
        {
            return ExportSlidePreviewTemp(slide, dpi);
        }

        /// <summary>
        /// 打开版本 pptx 存档，将首页导出为临时预览 PNG。
        /// </summary>
        public static string ExportVersionHdTemp(Application app, string archivePptxPath, int dpi = 220)
        {
            if (app == null || string.IsNullOrWhiteSpace(archivePptxPath) || !File.Exists(archivePptxPath))
                throw new FileNotFoundException("版本存档不存在。");
            dynamic dApp = app;
            object srcPres = null;
            try
            {
                srcPres = dApp.Presentations.Open(archivePptxPath, MsoTrue, MsoFalse, MsoFalse);
                dynamic dSrc = srcPres;
                int slideCount = (int)dSrc.Slides.Count;
                if (slideCount < 1)
                    throw new InvalidOperationException("存档无幻灯片。");
                Slide srcSlide = dSrc.Slides[1];
                return ExportSlidePreviewTemp(srcSlide, dpi);
            }
            finally
            {
                SchematicArrowLibrary.TryCloseWithoutSavePublic(srcPres);
            }
        }

        public static SchematicSlideVersionDiff DiffVersionAgainstCurrent(Slide currentSlide,
            SchematicSlideVersionInfo version)
        {
            SchematicSlideVersionSummary cur = SchematicSlideVersionSnapshot.Capture(currentSlide);
            return SchematicSlideVersionSnapshot.Diff(
                SchematicSlideVersionSnapshot.FromJson(version?.SummaryJson),
                cur,
                "所选版本",
                "当前页");
        }

        /// <summary>将所选版本以半透明图片叠加到当前页上进行对比。</summary>
        public static void RunOverlayCompare(Application app, SchematicSlideVersionInfo version, IWin32Window owner)
        {
            if (version == null)
                throw new ArgumentNullException(nameof(version));
            ResolveContext(app, out Slide slide, out string docGuid, out int slideId);
            ClearOverlay(slide);
            string tmpPng = null;
            try
            {
                tmpPng = ExportVersionHdTemp(app, version.SlidePptxPath, dpi: 180);
                Presentation pres = ((_Slide)slide).Parent as Presentation;
                // 720 × 540 points is used when the page setup cannot be read; otherwise the
                // overlay covers the real slide size.
                float w = 720f, h = 540f;
                try
                {
                    if (pres != null)
                    {
                        w = (float)pres.PageSetup.SlideWidth;
                        h = (float)pres.PageSetup.SlideHeight;
                    }
                }
                catch { /* ignore */ }

                dynamic dSlide = slide;
                // The picture is embedded rather than linked (LinkToFile false, SaveWithDocument
                // true), so the temp PNG can be deleted while the overlay is still shown.
                dynamic overlay = dSlide.Shapes.AddPicture(
                    tmpPng, MsoFalse, MsoTrue, 0f, 0f, w, h);
                try
                {
                    // Aspect ratio is unlocked so both width and height take the slide size;
                    // ZOrder(0) brings the picture to the front so it sits over every shape.
                    overlay.LockAspectRatio = MsoFalse; overlay.Left = 0f; overlay.Top = 0f;
                    overlay.Width = w; overlay.Height = h; overlay.ZOrder(0);
                }
                catch { /* ignore */ }
                // The value is only informational; the fallback "1" keeps the tag non-empty when
                // the version has no ID.
                try { overlay.Tags.Add(OverlayTagName, version.Id ?? "1"); } catch { /* ignore */ }
                try
                {
                    // 0.45 makes the older version show through about halfway; if the picture
                    // format rejects it, the fill transparency is tried instead.
                    overlay.PictureFormat.Transparency = 0.45f;
                }
                catch
                {
                    try { overlay.Fill.Transparency = 0.45f; } catch { /* ignore */ }
                }

                using (var dlg = new SchematicSlideVersionOverlayForm(app, slide, version))
                    OfficeModalHelper.ShowDialog(dlg, owner);
            }
            finally
            {
                try { ClearOverlay(slide); } catch { /* ignore */ }
                if (!string.IsNullOrEmpty(tmpPng))
                {
                    try { File.Delete(tmpPng); } catch { /* ignore */ }
                }
            }
        }

        /// <summary>
        /// No overlay means no change. Values are clamped to 0.05–0.9, so 0.95 becomes 0.9 and 0
        /// becomes 0.05, keeping the overlay always partly visible and partly transparent.
        /// </summary>
        public static void SetOverlayTransparency(Slide slide, float transparency)
        {
            Shape sh = FindOverlayShape(slide);
            if (sh == null)
                return;
            transparency = Math.Max(0.05f, Math.Min(0.9f, transparency));
            try
            {
                dynamic d = sh;
                d.PictureFormat.Transparency = transparency;
            }
            catch
            {
                try { dynamic d = sh; d.Fill.Transparency = transparency; } catch { /* ignore */ }
            }
        }

        public static void ClearOverlay(Slide slide)
        {
            if (slide?.Shapes == null)
                return;
            // Walks backwards because deleting a shape shifts the indices of the shapes after it;
            // errors on one shape do not stop the scan.
            for (int i = slide.Shapes.Count; i >= 1; i--)
            {
                try
                {
                    Shape sh = slide.Shapes[i];
                    if (HasOverlayTag(sh))
                        sh.Delete();
                }
                catch { /* ignore */ }
            }
        }

        private static Shape FindOverlayShape(Slide slide)
        {
            if (slide?.Shapes == null)
                return null;
            // Returns the first tagged shape in index order, or null when none matches or the
            // slide is unreadable.
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                try
                {
                    Shape sh = slide.Shapes[i];
                    if (HasOverlayTag(sh))
                        return sh;
                }
                catch { /* ignore */ }
            }
            return null;
        }

        /// <summary>
        /// Tags are walked by index because only the name matters. Any COM error counts as "not an
        /// overlay", so an unreadable shape is left alone.
        /// </summary>
        private static bool HasOverlayTag(Shape sh)
        {
            try
            {
                dynamic tags = sh.Tags;
                int n = (int)tags.Count;
                for (int i = 1; i <= n; i++)
                {
                    string name = (string)tags.Name(i);
                    if (string.Equals(name, OverlayTagName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { /* ignore */ }
            return false;
        }

        /// <summary>单页预览：导出临时 PNG。</summary>
        private static string ExportSlidePreviewTemp(Slide slide, int dpi)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "yh-lorvara-slide-ver-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                ImageMiscService.ExportSlideToPath(slide, tmp, new SlideCompositeExportOptions
                {
                    Dpi = Math.Max(72, Math.Min(300, dpi)),
                    Format = SlideCompositeExportFormat.Png,
                    PngTransparentBackground = false
                });
            }
            catch
            {
                TryExportThumb(slide, tmp);
            }
            return tmp;
        }

        /// <summary>
        /// Local time to the second, then the trimmed note. An automatic pre-restore version whose
        /// note lacks "恢复前" gets it added: an empty note gives "&lt;time&gt; · 恢复前", and a note "A"
        /// gives "&lt;time&gt; · A · 恢复前".
        /// </summary>
        public static string FormatVersionCaption(SchematicSlideVersionInfo v)
        {
            if (v == null)
                return "";
            string t = v.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
            string tag = string.IsNullOrWhiteSpace(v.Note) ? "" : v.Note.Trim();
            if (v.IsAutoBeforeRestore && !tag.Contains("恢复前"))
                tag = string.IsNullOrEmpty(tag) ? "恢复前" : tag + " · 恢复前";
            return string.IsNullOrEmpty(tag) ? t : t + " · " + tag;
        }

        /// <summary>
        /// Versions are keyed by the presentation's document GUID, which the helper creates if
        /// needed, and by SlideID, which stays with the slide when slides are reordered, unlike
        /// SlideIndex.
        /// </summary>
        public static void ResolveContext(Application app, out Slide slide, out string docGuid, out int slideId)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));
            slide = app.ActiveWindow?.View?.Slide as Slide;
            if (slide == null)
                throw new InvalidOperationException("请先打开并选中一张幻灯片。");
            var presentation = ((_Slide)slide).Parent as Presentation;
            if (presentation == null)
                throw new InvalidOperationException("无法读取当前演示文稿。");
            docGuid = PictureDocumentVaultHelper.GetOrCreateDocumentGuid(presentation);
            slideId = ((_Slide)slide).SlideID;
        }

        /// <summary>
        /// A null slide, a null Shapes collection or a COM failure all yield 0.
        /// </summary>
        private static int CountShapes(Slide slide)
        {
            try
            {
                return slide?.Shapes?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Best effort: the folder is created, the slide exported at 96 DPI and then shrunk to a
        /// 640-pixel long edge. Any error is swallowed and leaves no thumbnail or a partial one.
        /// </summary>
        private static void TryExportThumb(Slide slide, string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                ImageMiscService.ExportSlideToPath(slide, path, new SlideCompositeExportOptions
                {
                    Dpi = 96,
                    Format = SlideCompositeExportFormat.Png,
                    PngTransparentBackground = false
                });
                CompactThumbInPlace(path, 640);
            }
            catch { /* ignore */ }
        }

        /// <summary>缩略图长边上限，减小存档体积。</summary>
        private static void CompactThumbInPlace(string path, int maxEdge)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            try
            {
                // The read stream shares ReadWrite and stays open for the image's lifetime, since
                // GDI+ needs it; that sharing lets File.Copy overwrite the file while the image is
                // still open.
                using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var im = Image.FromStream(src))
                {
                    int w = im.Width, h = im.Height;
                    int m = Math.Max(w, h);
                    if (m <= maxEdge && new FileInfo(path).Length < 180 * 1024)
                        return;
                    float scale = (float)maxEdge / m;
                    int nw = Math.Max(1, (int)(w * scale));
                    int nh = Math.Max(1, (int)(h * scale));
                    using (var bmp = new Bitmap(nw, nh))
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(im, 0, 0, nw, nh);
                        // The bitmap is written to a sibling temp file and copied over the
                        // original, and the temp file is removed on both success and failure.
                        string tmp = path + ".tmp.png";
                        bmp.Save(tmp, System.Drawing.Imaging.ImageFormat.Png);
                        try
                        {
                            File.Copy(tmp, path, true);
                            File.Delete(tmp);
                        }
                        catch
                        {
                            try { File.Delete(tmp); } catch { /* ignore */ }
                        }
                    }
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Sums every file under the slide's version folder, subfolders included. A missing folder
        /// or a failed enumeration gives 0, and unreadable files are skipped.
        /// </summary>
        public static long EstimateSlideVersionsBytes(string docGuid, int slideId)
        {
            try
            {
                string dir = SchematicSlideVersionStore.ResolveSlideDir(docGuid, slideId);
                if (!Directory.Exists(dir))
                    return 0;
                long n = 0;
                foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { n += new FileInfo(f).Length; } catch { /* ignore */ }
                }
                return n;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 512 gives "512 B", 1536 gives "1.5 KB", and 41,943,040 gives "40.00 MB"; the decimal
        /// separator follows the current culture.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
                return bytes + " B";
            if (bytes < 1024 * 1024)
                return (bytes / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " KB";
            return (bytes / (1024.0 * 1024)).ToString("0.00", CultureInfo.CurrentCulture) + " MB";
        }

        /// <summary>将指定版本导出为 PNG（220 DPI）。</summary>
        public static void ExportVersionAsPng(Application app, string versionId, string outputPath)
        {
            ResolveContext(app, out Slide slide, out string docGuid, out int slideId);
            EnsureHydrated((((_Slide)slide).Parent as Presentation), docGuid, slideId);
            SchematicSlideVersionInfo v = SchematicSlideVersionStore.LoadIndex(docGuid, slideId)
                .FirstOrDefault(x => string.Equals(x.Id, versionId, StringComparison.OrdinalIgnoreCase));
            if (v == null || !File.Exists(v.SlidePptxPath))
                throw new FileNotFoundException("找不到该版本。");

            string tmp = ExportVersionHdTemp(app, v.SlidePptxPath, 220);
            try
            {
                File.Copy(tmp, outputPath, overwrite: true);
            }
            finally
            {
                try { File.Delete(tmp); } catch { /* ignore */ }
            }
        }

        /// <summary>将指定版本作为新幻灯片复制到当前幻灯片之后。</summary>
        public static void ExportVersionAsNewSlide(Application app, string versionId)
        {
            ResolveContext(app, out Slide activeSlide, out string docGuid, out int slideId);
            Presentation activePres = ((_Slide)activeSlide).Parent as Presentation;
            if (activePres == null)
                throw new InvalidOperationException("无法读取演示文稿。");
            EnsureHydrated(activePres, docGuid, slideId);
            SchematicSlideVersionInfo v = SchematicSlideVersionStore.LoadIndex(docGuid, slideId)
                .FirstOrDefault(x => string.Equals(x.Id, versionId, StringComparison.OrdinalIgnoreCase));
            if (v == null || !File.Exists(v.SlidePptxPath))
                throw new FileNotFoundException("找不到该版本。");

            dynamic dApp = app;
            object srcPres = null;
            try
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

                // 1. 打开版本存档作为临时演示文稿
                srcPres = dApp.Presentations.Open(v.SlidePptxPath, MsoTrue, MsoFalse, MsoFalse);
                dynamic dSrc = srcPres;
                int slideCount = (int)dSrc.Slides.Count;
                if (slideCount < 1)
                    throw new InvalidOperationException("存档无幻灯片。");

                // 2. 复制第一页
                dynamic dSlide = dSrc.Slides[1];
                dSlide.Copy();
                // Pumps pending window messages between the copy and the paste, as the other
                // clipboard paths in this class do.
                System.Windows.Forms.Application.DoEvents();

                // 3. 在目标演示文稿的原页下方插入
                int insertIndex = ((_Slide)activeSlide).SlideIndex + 1;
                // The target presentation's window is activated before pasting; the archive was
                // opened without a window.
                TryActivateWindow(activePres);
                activePres.Slides.Paste(insertIndex);
            }
            finally
            {
                SchematicArrowLibrary.TryCloseWithoutSavePublic(srcPres);
            }
        }

        // ------------------------------------------------------------------
        // 存档 / 恢复（整页 pptx + 剪贴板）
        // ------------------------------------------------------------------

        private static void SaveSlideAsArchive(Application app, Slide sourceSlide, string pptxPath)
        {
            dynamic dApp = app;
            object dstPres = null;
            Presentation srcPresParent = ((_Slide)sourceSlide).Parent as Presentation;
            try
            {
                dstPres = dApp.Presentations.Add(-1);
                dynamic dDst = dstPres;

                try
                {
                    if (srcPresParent != null)
                    {
                        dDst.PageSetup.SlideWidth = srcPresParent.PageSetup.SlideWidth;
                        dDst.PageSetup.SlideHeight = srcPresParent.PageSetup.SlideHeight;
                    }
                }
                catch { /* ignore */ }

                // 删除临时演示文稿中已有的幻灯片后再复制
                while ((int)dDst.Slides.Count > 0)
                    dDst.Slides[1].Delete();

                ((_Slide)sourceSlide).Copy();
                PasteSlideWithRetry(dDst);

                if ((int)dDst.Slides.Count < 1)
                    throw new InvalidOperationException("存档失败：未能复制当前页到临时演示文稿。");

                // An existing file is removed first so the later existence check proves that this
                // SaveAs wrote it.
                if (File.Exists(pptxPath))
                    File.Delete(pptxPath);
                dDst.SaveAs(pptxPath, PpSaveAsOpenXmlPresentation);
                if (!File.Exists(pptxPath))
                    throw new InvalidOperationException("存档失败：未写出 pptx 文件。");
            }
            finally
            {
                // The temporary presentation is closed without saving on every path, including
                // failures after the file was written.
                SchematicArrowLibrary.TryCloseWithoutSavePublic(dstPres);
            }
        }

        /// <summary>
        /// Tries up to 10 pastes at index 1, sleeping 20 × attempt ms before each retry (20, 40 …
        /// 180 ms, 900 ms in all). It throws with the last error's message when all attempts fail.
        /// </summary>
        private static void PasteSlideWithRetry(dynamic destPres)
        {
            Exception last = null;
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (i > 0)
                        System.Threading.Thread.Sleep(20 * i);
                    System.Windows.Forms.Application.DoEvents();
                    TryActivateWindow(destPres);
                    destPres.Slides.Paste(1);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    System.Windows.Forms.Application.DoEvents();
                }
            }

            throw new InvalidOperationException(
                "复制当前页失败（剪贴板忙碌或 PowerPoint 拒绝粘贴）。请关闭占用剪贴板的程序后重试。"
                + (last != null ? "\n" + last.Message : ""),
                last);
        }

        /// <summary>将 pptx 首页的所有形状复制到目标页（先清空目标）。</summary>
        private static void ReplaceSlideShapesFromArchive(Application app, Slide targetSlide, string archivePptxPath)
        {
            dynamic dApp = app;
            object srcPres = null;
            try
            {
                srcPres = dApp.Presentations.Open(archivePptxPath, MsoTrue, MsoFalse, MsoFalse);
                dynamic dSrc = srcPres;
                int srcCount = (int)dSrc.Slides.Count;
                if (srcCount < 1)
                    throw new InvalidOperationException("存档文件没有幻灯片。");
                Slide srcSlide = dSrc.Slides[1];

                ClearAllShapes(targetSlide);

                int n = ((_Slide)srcSlide).Shapes.Count;
                if (n < 1)
                    return;

                // Shapes are sorted by ZOrderPosition, so pasting back to front keeps the original
                // stacking; a shape whose position cannot be read sorts as 0, at the back.
                var items = new List<Shape>();
                for (int i = 1; i <= ((_Slide)srcSlide).Shapes.Count; i++)
                    items.Add(((_Slide)srcSlide).Shapes[i]);
                items = items.OrderBy(s =>
                {
                    try { return s.ZOrderPosition; }
                    catch { return 0; }
                }).ToList();

                // A single range paste is tried first; if it fails, each shape is copied and
                // pasted alone in the same order.
                if (!TryPasteShapeRange(targetSlide, items))
                {
                    foreach (Shape src in items)
                        CopyOneShapeWithRetry(targetSlide, src);
                }
            }
            finally
            {
                SchematicArrowLibrary.TryCloseWithoutSavePublic(srcPres);
            }
        }

        /// <summary>
        /// Returns false instead of throwing, so the caller can fall back to per-shape copying. An
        /// empty list counts as success. The range is built from shape names, and the paste is
        /// retried up to 10 times with 18 × attempt ms pauses.
        /// </summary>
        private static bool TryPasteShapeRange(Slide target, List<Shape> ordered)
        {
            try
            {
                if (ordered == null || ordered.Count == 0)
                    return true;
                object[] names = new object[ordered.Count];
                for (int i = 0; i < ordered.Count; i++)
                    names[i] = ordered[i].Name;

                Slide srcPage = ordered[0].Parent as Slide;
                if (srcPage == null)
                    return false;

                ShapeRange range;
                try { range = srcPage.Shapes.Range(names); }
                catch { return false; }

                range.Copy();
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    try
                    {
                        if (attempt > 0)
                            System.Threading.Thread.Sleep(18 * attempt);
                        System.Windows.Forms.Application.DoEvents();
                        TryActivateWindow((((_Slide)target).Parent as Presentation));
                        target.Shapes.Paste();
                        return true;
                    }
                    catch { /* retry */ }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throws after 10 failed pastes, which ends the restore midway; shapes pasted earlier stay
        /// on the slide.
        /// </summary>
        private static void CopyOneShapeWithRetry(Slide target, Shape src)
        {
            src.Copy();
            Exception last = null;
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (i > 0)
                        System.Threading.Thread.Sleep(18 * i);
                    System.Windows.Forms.Application.DoEvents();
                    TryActivateWindow((((_Slide)target).Parent as Presentation));
                    target.Shapes.Paste();
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                }
            }

            throw new InvalidOperationException("恢复时粘贴形状失败：" + (last?.Message ?? "未知错误"), last);
        }

        /// <summary>
        /// Deletes from the last index down so the remaining indices stay valid; a shape that
        /// cannot be deleted is skipped and stays on the slide.
        /// </summary>
        private static void ClearAllShapes(Slide slide)
        {
            for (int i = ((_Slide)slide).Shapes.Count; i >= 1; i--)
            {
                try
                {
                    ((_Slide)slide).Shapes[i].Delete();
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Activates the presentation's first window if it has one; a null presentation, no window
        /// or any COM error does nothing.
        /// </summary>
        private static void TryActivateWindow(object pres)
        {
            if (pres == null)
                return;
            try
            {
                dynamic d = pres;
                dynamic win = d.Windows;
                if (win != null)
                {
                    if ((int)win.Count >= 1)
                        win[1].Activate();
                }
            }
            catch { /* ignore */ }
        }
    }
}
