/*
 * Exports the active PowerPoint slide, or just the area around chosen shapes, to an image, vector
 * or PDF file. It can also put a selected picture on the clipboard as a full-size PNG, and group
 * selected shapes with a font-sync mark. Public entry points ask for a target path, then
 * PerformSlideExport chooses one of three routes: PDF export, transparent PNG (export with the
 * background hidden, then key out pixels matching the background colour), or Slide.Export at a
 * pixel size derived from page size and DPI. Region export and the SVG fallback both build a
 * temporary windowed presentation, paste clipboard copies of the shapes in stacking order, export,
 * and close it without saving. Clipboard contents, temporary files and the slide's background
 * settings are changed along the way, and the background is restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using PpApplication = Microsoft.Office.Interop.PowerPoint.Application;
using PptPresentation = Microsoft.Office.Interop.PowerPoint.Presentation;

namespace EVNERIA.Services
{
    /// <summary>
    /// 零散图片功能：整页/图文区导出、超高分辨率复制、组合统一字体。
    /// </summary>
    internal static class ImageMiscService
    {
        /// <summary>
        /// Passed to Presentations.Add as the WithWindow argument, so temporary presentations open
        /// with a window; the paste retry below depends on a window existing.
        /// </summary>
        private const int MsoTriStateTrue = -1;
        /// <summary>
        /// Shape export format used by both SVG paths, given as a cast integer so it can be passed
        /// to Shape.Export.
        /// </summary>
        private const PpShapeFormat PpShapeFormatSvg = (PpShapeFormat)6;

        /// <summary>
        /// Exports the whole slide in the active view, margins included. If the user cancels the
        /// dialog, nothing is written and no prompt appears; the open-folder prompt is reached only
        /// when PerformSlideExport returns without throwing.
        /// </summary>
        public static void ExportCurrentSlideComposite(PpApplication app, SlideCompositeExportOptions options)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("没有活动幻灯片。");
            if (options == null) throw new ArgumentNullException(nameof(options));

            var slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var baseFormat = options.Format;
            using (var dlg = new SaveFileDialog())
            {
                // Suggests a name from the slide's position, e.g. the third slide gives "Slide_3";
                // the invariant culture keeps the digits ASCII.
                dlg.FileName = "Slide_" + slide.SlideIndex.ToString(CultureInfo.InvariantCulture);
                // The dialog offers only the format already chosen in options plus "all files".
                // Typing another extension changes the file name, not the format written.
                dlg.Filter = BuildSaveFilter(baseFormat);
                dlg.DefaultExt = GetDefaultExtension(baseFormat);
                dlg.AddExtension = true;
                dlg.Title = "导出页面（整页，含留白）";
                if (dlg.ShowDialog() != DialogResult.OK) return;
                PerformSlideExport(slide, dlg.FileName, options);
                PromptOpenExportFolderAfterSave(dlg.FileName);
            }
        }

        /// <summary>
        /// 导出「图文区」：将待导出的图片/形状按叠放次序复制到一张与其包围盒等大的临时页面上，
        /// 再导出该临时页面。包围盒四周各留 4pt，页面宽高不小于 72pt。
        /// </summary>
        public static void ExportFigureRegionComposite(PpApplication app, SlideCompositeExportOptions options)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("没有活动幻灯片。");
            if (options == null) throw new ArgumentNullException(nameof(options));

            var slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;

            // Export shapes come from the helper, based on the current selection and this slide;
            // an empty result stops here before any dialog opens.
            var exportShapes = FigureRegionExportHelper.CollectExportShapes(app, slide);
            if (exportShapes.Count == 0)
                throw new InvalidOperationException("请先选中要导出的图片或形状（可含标题、角标；纯形状如综述图、三维对象亦可）。");

            // 包围盒四周留白，防止边缘被裁切。
            float vMinL, vMinT, vMaxR, vMaxB;
            (vMinL, vMinT, vMaxR, vMaxB) = FigureRegionExportHelper.GetUnionBoundsPoints(exportShapes);
            // Adds 4pt on every side, so the region grows by 8pt in each dimension.
            const float clipExpandPt = 4f;
            vMinL -= clipExpandPt;
            vMinT -= clipExpandPt;
            vMaxR += clipExpandPt;
            vMaxB += clipExpandPt;

            // Small regions are enlarged to 72pt, e.g. bounds 30pt wide become 38pt and then 72pt.
            // Shapes stay anchored to the top-left, so the extra space appears on the right and
            // bottom.
            float exportW = Math.Max(72f, vMaxR - vMinL);
            float exportH = Math.Max(72f, vMaxB - vMinT);

            SlideCompositeExportFormat baseFormat = options.Format;

            using (var dlg = new SaveFileDialog())
            {
                dlg.FileName = "Figure_Export";
                dlg.Filter = BuildSaveFilter(baseFormat);
                dlg.DefaultExt = GetDefaultExtension(baseFormat);
                dlg.AddExtension = true;
                dlg.Title = "导出原图（仅图文区域）";
                if (dlg.ShowDialog() != DialogResult.OK) return;

                string outPath = dlg.FileName;

                PptPresentation tempPres = null;

                try
                {
                    // 新建带窗口的临时演示文稿，页面大小即包围盒大小。
                    dynamic dynApp = app;
                    // Presentations is reached through dynamic so Add can be called with the
                    // tri-state int directly.
                    dynamic presentations = dynApp.Presentations;
                    tempPres = (PptPresentation)presentations.Add(MsoTriStateTrue);
                    // The slide count of a new presentation is not relied on; later code indexes
                    // Slides[1] and would fail on an empty collection.
                    EnsurePresentationHasAtLeastOneSlide(tempPres);

                    // 显式同步主题色方案到临时演示文稿，确保 srgbClr / schemeClr 均能正确渲染
                    var sourcePres = slide.Parent as PptPresentation;
                    // Theme colours are copied only when the slide's parent really is a
                    // presentation; otherwise the temporary file keeps its default theme.
                    if (sourcePres != null)
                        PresentationThemeColorReader.TryCopyThemeColorScheme(sourcePres, tempPres);

                    // The temporary page is exactly the padded region, so exporting the whole
                    // slide exports only that region.
                    tempPres.PageSetup.SlideWidth = exportW;
                    tempPres.PageSetup.SlideHeight = exportH;

                    var tempSlide = tempPres.Slides[1];
                    // Always deleting index 1 clears the slide even though the collection shrinks
                    // on each delete. This removes layout placeholders so only pasted copies get
                    // exported.
                    while (tempSlide.Shapes.Count > 0)
                        tempSlide.Shapes[1].Delete();

                    // 按叠放次序逐个复制，并以包围盒左上角为原点摆放。
                    var ordered = exportShapes.OrderBy(s => s.ZOrderPosition).ToList();

                    foreach (var sh in ordered)
                    {
                        var copied = CopyShapeAndPasteOntoSlide(sh, tempPres, tempSlide);
                        // Offsets are taken from the helper in the same coordinate space as the
                        // union bounds, so subtracting the padded origin gives page-relative
                        // positions. E.g. union left 100 gives vMinL 96, so a shape at 100 lands
                        // at 4 and one at 150 at 54.
                        float logL = FigureRegionExportHelper.AccumulateLeftTop(sh, true);
                        float logT = FigureRegionExportHelper.AccumulateLeftTop(sh, false);
                        copied.Left  = logL - vMinL;
                        copied.Top   = logT - vMinT;
                    }

                    // A transparent PNG here is made by exporting the shapes themselves rather
                    // than the slide, so no background colour keying is done. The pixel size uses
                    // the same clamped DPI rule as a full-slide export.
                    if (baseFormat == SlideCompositeExportFormat.Png && options.PngTransparentBackground)
                    {
                        int dpi = Math.Max(48, Math.Min(1200, options.Dpi));
                        // Points are 1/72 inch, e.g. 300pt at 150 dpi gives round(625) = 625 px.
                        // Very small results are raised to 1.
                        int wPx = Math.Max(1, (int)Math.Round(exportW * dpi / 72.0));
                        int hPx = Math.Max(1, (int)Math.Round(exportH * dpi / 72.0));
                        ExportSlideShapesAsTransparentPng(tempSlide, outPath, wPx, hPx);
                    }
                    else
                    {
                        // Every other format, including non-transparent PNG, exports the temporary
                        // slide like a normal page, so the padded region becomes the whole image.
                        PerformSlideExport(tempSlide, outPath, options);
                    }

                    PromptOpenExportFolderAfterSave(outPath);
                }
                finally
                {
                    // Runs whether the export succeeded or threw. Close(0) goes through dynamic
                    // first; the typed Close is the fallback. Both errors are swallowed so any
                    // export exception still reaches the caller.
                    if (tempPres != null)
                    {
                        try { dynamic tp = tempPres; tp.Close(0); }
                        catch
                        {
                            try { ((_Presentation)tempPres).Close(); } catch { }
                        }
                    }
                }
            }
        }

        /// <summary>确保临时演示文稿至少有一张页（空文件的 Slides.Count 可能为 0）。</summary>
        private static void EnsurePresentationHasAtLeastOneSlide(PptPresentation pres)
        {
            // Returns at once when a slide already exists, so calling it on a normal presentation
            // changes nothing.
            if (pres == null) throw new ArgumentNullException(nameof(pres));
            if (pres.Slides.Count > 0) return;

            try
            {
                // Tries a blank-layout slide first. If Add fails, the catch falls back to the
                // master's first custom layout.
                pres.Slides.Add(1, PpSlideLayout.ppLayoutBlank);
            }
            catch
            {
                dynamic slideMaster = pres.SlideMaster;
                dynamic customLayouts = slideMaster.CustomLayouts;
                // With no custom layout available, no slide can be created, so this throws instead
                // of leaving the presentation empty.
                if (customLayouts == null || customLayouts.Count < 1)
                    throw new InvalidOperationException("无法为临时演示文稿创建幻灯片（无可用版式）。");
                dynamic customLayout = customLayouts[1];
                pres.Slides.AddSlide(1, customLayout);
            }

            // Final check, because neither creation path is trusted to have produced a slide.
            if (pres.Slides.Count < 1)
                throw new InvalidOperationException("无法为临时演示文稿创建幻灯片。");
        }

        /// <summary>
        /// 新建临时 PPT 往往先处于仅大纲/后台状态；不把应用切到前台时，
        /// <c>Shapes.Paste()</c> 易因输入上下文无效抛
        /// <see cref="System.Runtime.InteropServices.COMException"/>。
        /// </summary>
        private static void TryActivatePresentationFirstWindow(PptPresentation pres)
        {
            // Best-effort only: every failure is ignored, because the paste retry loop handles the
            // case where activation did not help.
            if (pres == null) return;
            try
            {
                dynamic p = pres;
                var windows = p.Windows;
                if (windows == null || windows.Count < 1) return;
                windows[1].Activate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the source shape to the clipboard once, replacing whatever the clipboard held,
        /// then tries the paste up to 12 times. The shape at the highest index on the destination
        /// slide is returned as the one just pasted, so callers can reposition it.
        /// </summary>
        private static Shape CopyShapeAndPasteOntoSlide(Shape sh, PptPresentation destinationPres, Microsoft.Office.Interop.PowerPoint.Slide destinationSlide)
        {
            sh.Copy();
            Exception lastErr = null;
            const int maxAttempts = 12;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    if (attempt > 0)
                    {
                        // Linear back-off: 18, 36, … 198 ms on attempts 1 to 11, about 1.2 s of
                        // sleep in total before giving up.
                        Thread.Sleep(18 * attempt);
                    }

                    // Pumps pending window messages before each paste so clipboard and activation
                    // work queued on this thread can finish.
                    System.Windows.Forms.Application.DoEvents();
                    TryActivatePresentationFirstWindow(destinationPres);
                    destinationSlide.Shapes.Paste();
                    return destinationSlide.Shapes[destinationSlide.Shapes.Count];
                }
                catch (Exception ex)
                {
                    lastErr = ex;
                    System.Windows.Forms.Application.DoEvents();
                }
            }

            // Reached only after all attempts failed; the last exception becomes the inner
            // exception and its message is appended.
            throw new InvalidOperationException(
                string.Format(CultureInfo.InvariantCulture,
                    "将形状复制到临时演示文稿失败（已重试 {0} 次）。新建临时文件须带可见窗口；若仍失败，请避免导出时其他程序占用剪贴板。{1}",
                    maxAttempts,
                    lastErr != null ? " 详情：" + lastErr.Message : string.Empty),
                lastErr);
        }

        /// <summary>将指定幻灯片按当前导出格式写入 <paramref name="path"/>。</summary>
        public static void ExportSlideToPath(Microsoft.Office.Interop.PowerPoint.Slide slide, string path, SlideCompositeExportOptions options)
        {
            // Public entry point for callers that already have a path: no dialog and no prompt,
            // and null options mean default options.
            if (slide == null) throw new ArgumentNullException(nameof(slide));
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("输出路径无效。", nameof(path));
            PerformSlideExport(slide, path, options ?? new SlideCompositeExportOptions());
        }

        /// <summary>
        /// Every branch runs inside the callback given to RunWithFramesHiddenForExport, so the
        /// early returns leave the callback and the wrapper still gets control afterwards.
        /// </summary>
        private static void PerformSlideExport(Microsoft.Office.Interop.PowerPoint.Slide slide, string path, SlideCompositeExportOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));

            var format = options.Format;
            var dpi = options.Dpi;

            JournalCanvasGuideService.RunWithFramesHiddenForExport(slide, () =>
            {
                // Clamps DPI to 48–1200, e.g. 2000 becomes 1200 and 20 becomes 48. The PDF branch
                // ignores DPI.
                int clampedDpi = Math.Max(48, Math.Min(1200, dpi));
                if (format == SlideCompositeExportFormat.Pdf)
                {
                    ExportCurrentSlideAsPdf(slide, path);
                    return;
                }

                if (format == SlideCompositeExportFormat.Png && options.PngTransparentBackground)
                {
                    ExportSlideAsTransparentPng(slide, path, clampedDpi);
                    return;
                }

                var pptSlide = slide as Microsoft.Office.Interop.PowerPoint.Slide;
                var pres = pptSlide?.Parent as PptPresentation;
                if (pres == null)
                    throw new InvalidOperationException("无法取得演示文稿。");

                // Pixel size follows the page size of the slide's own presentation, so one DPI
                // setting gives different pixel sizes for different page sizes.
                ComputeExportPixelSize(pres.PageSetup, clampedDpi, out int wPx, out int hPx);
                string filterName = GetSlideExportFilterName(format);

                try
                {
                    slide.Export(path, filterName, wPx, hPx);
                }
                catch (Exception ex)
                {
                    // For SVG only, a failed Slide.Export switches to the copy-and-group route. If
                    // that fails too, both messages are combined and the fallback's exception
                    // becomes the inner exception.
                    if (format == SlideCompositeExportFormat.Svg)
                    {
                        try
                        {
                            ExportSlideAsSvgUsingTempGroupedShapes(slide, path);
                            return;
                        }
                        catch (Exception ex2)
                        {
                            throw new InvalidOperationException(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "导出失败（格式 SVG，{0}×{1} px）。整页导出未注册 SVG 筛选器时已尝试「复制到临时页并组合形状」导出，仍失败。请改用 EMF（矢量）或 PDF，或升级 Microsoft 365 至支持形状 SVG 导出的版本。详情：{2}；备用路径：{3}",
                                    wPx,
                                    hPx,
                                    ex.Message,
                                    ex2.Message),
                                ex2);
                        }
                    }

                    // Other formats, and any exception the SVG branch did not turn into a return,
                    // end here with the filter name and target size in the message.
                    throw new InvalidOperationException(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "导出失败（格式 {0}，{1}×{2} px）。当前 Office 可能不支持此幻灯片导出格式。{3}",
                            filterName,
                            wPx,
                            hPx,
                            ex.Message),
                        ex);
                }
            });
        }

        /// <summary>
        /// 透明背景 PNG：幻灯片背景改为「无填充」再导出，然后
        /// 依据页面背景色将「近似底色」的像素 alpha 置 0（适合图表等无复杂自然背景）。
        /// </summary>
        private static void ExportSlideAsTransparentPng(Microsoft.Office.Interop.PowerPoint.Slide slide, string path, int dpi)
        {
            // Needs the parent presentation only for its page size when computing pixel
            // dimensions.
            var pptSlide = slide as Microsoft.Office.Interop.PowerPoint.Slide;
            var pres = pptSlide.Parent as PptPresentation;
            if (pres == null)
                throw new InvalidOperationException("无法取得演示文稿。");

            ComputeExportPixelSize(pres.PageSetup, dpi, out int wPx, out int hPx);
            // The colour must be read before the background is suppressed. Once the fill is
            // invisible, TryReadSlideBackgroundColor would return white instead of the real
            // colour.
            Color background = TryReadSlideBackgroundColor(slide);
            // The intermediate file sits beside the target, e.g. "a.png" uses
            // "a.png.evneria-tmp.png", so both are on the same volume.
            string temp = path + ".evneria-tmp.png";
            try
            {
                RunWithSlideBackgroundSuppressed(slide, () =>
                {
                    // The slide is exported while its background is hidden, and the keying pass
                    // afterwards clears whatever still matches the background colour.
                    slide.Export(temp, "PNG", wPx, hPx);
                });

                // A tolerance of 14 per channel treats near-matches such as antialiasing residue
                // as background.
                ApplyPngBackgroundTransparency(temp, path, background, tolerance: 14);
            }
            finally
            {
                // The intermediate file is deleted whether keying succeeded or not.
                TryDelete(temp);
            }
        }

        /// <summary>将页上的形状（多个时先组合）直接导出为 PNG。</summary>
        private static void ExportSlideShapesAsTransparentPng(Microsoft.Office.Interop.PowerPoint.Slide slide, string path, int wPx, int hPx)
        {
            // Works on whatever is on the slide; used for the temporary region slide, whose shapes
            // were pasted there for this purpose.
            dynamic pptSlide = slide;
            int shapeCount = pptSlide.Shapes.Count;
            if (shapeCount <= 0) throw new InvalidOperationException("没有可导出的形状。");

            // One shape is exported directly, with no group to create or undo.
            if (shapeCount == 1)
            {
                pptSlide.Shapes[1].Export(path, PpShapeFormat.ppShapeFormatPNG, wPx, hPx, PpExportMode.ppRelativeToSlide);
                return;
            }

            // Range takes an array of 1-based indices boxed as objects; here the array covers
            // every shape on the slide.
            object[] indices = new object[shapeCount];
            for (int i = 1; i <= shapeCount; i++)
                indices[i - 1] = i;

            // Every shape is taken by index, since pasted shapes may share a name, so the whole
            // slide exports as one image. The group is broken up again in the finally block.
            var group = pptSlide.Shapes.Range(indices).Group();
            try
            {
                group.Export(path, PpShapeFormat.ppShapeFormatPNG, wPx, hPx, PpExportMode.ppRelativeToSlide);
            }
            finally
            {
                try { group.Ungroup(); } catch { }
            }
        }

        /// <summary>
        /// Runs the action with the slide's own background hidden and not inherited from the
        /// master, then restores both settings. Only values that were read successfully are written
        /// back, so a property that could not be read is left as the action left it.
        /// </summary>
        private static void RunWithSlideBackgroundSuppressed(Microsoft.Office.Interop.PowerPoint.Slide slide, Action action)
        {
            if (slide == null) throw new ArgumentNullException(nameof(slide));
            if (action == null) throw new ArgumentNullException(nameof(action));

            dynamic pptSlide = slide;
            int? originalFollowMaster = null;
            int? originalFillVisible = null;

            try
            {
                try { originalFollowMaster = (int)pptSlide.FollowMasterBackground; }
                catch { }

                try { originalFillVisible = (int)pptSlide.Background.Fill.Visible; }
                catch { }

                // The slide must stop following the master first; otherwise hiding its own fill
                // would not remove the master's background.
                try { pptSlide.FollowMasterBackground = 0; } catch { }
                try { pptSlide.Background.Fill.Visible = 0; } catch { }

                action();
            }
            finally
            {
                if (originalFollowMaster.HasValue)
                {
                    try { pptSlide.FollowMasterBackground = originalFollowMaster.Value; } catch { }
                }
                if (originalFillVisible.HasValue)
                {
                    try { pptSlide.Background.Fill.Visible = originalFillVisible.Value; } catch { }
                }
            }
        }

        /// <summary>
        /// Returns the colour that ApplyPngBackgroundTransparency will key out. Only the fill's
        /// foreground colour is considered, and an invisible fill or any failure gives white.
        /// </summary>
        private static Color TryReadSlideBackgroundColor(Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            try
            {
                dynamic fill = ((dynamic)slide).Background.Fill;
                if ((int)fill.Visible == 0)
                    return Color.White;

                int rgb = (int)fill.ForeColor.RGB;
                // The RGB value packs red in the low byte, e.g. 0x00FF8040 gives R=0x40, G=0x80,
                // B=0xFF.
                return Color.FromArgb(rgb & 0xFF, (rgb >> 8) & 0xFF, (rgb >> 16) & 0xFF);
            }
            catch
            {
                return Color.White;
            }
        }

        /// <summary>读取 PNG，将接近 <paramref name="background"/> 的像素设为 alpha 0。</summary>
        private static void ApplyPngBackgroundTransparency(string sourcePath, string destPath, Color background, int tolerance)
        {
            // Reads the source into a separate 32-bit ARGB bitmap and disposes both before
            // returning. Disposing releases the lock on the source file, which lets the caller
            // delete the temporary PNG afterwards.
            using (var src = new Bitmap(sourcePath))
            using (var dst = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < src.Height; y++)
                {
                    for (int x = 0; x < src.Width; x++)
                    {
                        Color c = src.GetPixel(x, y);
                        if (IsSimilarColor(c, background, tolerance))
                        {
                            // Matching pixels keep their RGB and get alpha 0. Everything else is
                            // copied with its original alpha, so existing transparency is kept.
                            dst.SetPixel(x, y, Color.FromArgb(0, c.R, c.G, c.B));
                        }
                        else
                        {
                            int a = c.A;
                            dst.SetPixel(x, y, Color.FromArgb(a, c.R, c.G, c.B));
                        }
                    }
                }

                dst.Save(destPath, ImageFormat.Png);
            }
        }

        private static bool IsSimilarColor(Color sample, Color background, int tolerance)
        {
            // Each channel is compared separately and inclusively; alpha is ignored. With a white
            // background and tolerance 14, (242,250,255) matches because 255−242 = 13, while
            // (240,255,255) does not because the difference is 15.
            return Math.Abs(sample.R - background.R) <= tolerance
                && Math.Abs(sample.G - background.G) <= tolerance
                && Math.Abs(sample.B - background.B) <= tolerance;
        }

        /// <summary>
        /// 部分 Office 构建不支持对整页直接导出 SVG（如 <c>Export(..., &quot;SVG&quot;, w, h)</c>）。
        /// 将本页形状（版面底板除外）复制到临时页、组合后仅导出该组。
        /// </summary>
        private static void ExportSlideAsSvgUsingTempGroupedShapes(Microsoft.Office.Interop.PowerPoint.Slide slide, string path)
        {
            // The temporary presentation is added in the same application instance as the source
            // slide.
            dynamic dynPres = (Microsoft.Office.Interop.PowerPoint.Presentation)slide.Parent;
            Presentation tempPres = null;
            try
            {
                dynamic tempApp = dynPres.Application;
                dynamic tempPresentations = tempApp.Presentations;
                tempPres = (Presentation)tempPresentations.Add(MsoTriStateTrue);
                EnsurePresentationHasAtLeastOneSlide(tempPres);
                PresentationThemeColorReader.TryCopyThemeColorScheme(dynPres, tempPres);
                // The temporary page gets the source page size, so copying Left/Top unchanged and
                // exporting relative to the slide keeps the original layout.
                tempPres.PageSetup.SlideWidth = dynPres.PageSetup.SlideWidth;
                tempPres.PageSetup.SlideHeight = dynPres.PageSetup.SlideHeight;

                var tempSlide = tempPres.Slides[1];
                while (tempSlide.Shapes.Count > 0)
                    tempSlide.Shapes[1].Delete();

                // The shape list is captured up front, so copying does not depend on the source
                // collection while pasting proceeds.
                var original = new List<Shape>();
                for (int i = 1; i <= slide.Shapes.Count; i++)
                    original.Add(slide.Shapes[i]);

                foreach (var sh in original.OrderBy(s => s.ZOrderPosition))
                {
                    // Layout frames are skipped, so they never appear in the SVG.
                    if (ShapePictureHelper.IsJournalLayoutFrame(sh))
                        continue;
                    var pasted = CopyShapeAndPasteOntoSlide(sh, tempPres, tempSlide);
                    pasted.Left = sh.Left;
                    pasted.Top = sh.Top;
                }

                // A slide holding only layout frames leaves nothing to export, so this fails
                // instead of writing an empty file.
                if (tempSlide.Shapes.Count == 0)
                    throw new InvalidOperationException("幻灯片上没有可导出的形状。");

                ExportShapesOnSlideAsSingleSvg(tempSlide, path);
            }
            finally
            {
                if (tempPres != null)
                {
                    try { dynamic tp = tempPres; tp.Close(0); }
                    catch
                    {
                        try { ((_Presentation)tempPres).Close(); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Exports all shapes on the temporary slide as one SVG: one shape directly, several after
        /// grouping them by index. The group is left in place because the caller closes the
        /// temporary presentation without saving.
        /// </summary>
        private static void ExportShapesOnSlideAsSingleSvg(Microsoft.Office.Interop.PowerPoint.Slide tempSlide, string path)
        {
            int n = tempSlide.Shapes.Count;
            if (n == 1)
            {
                tempSlide.Shapes[1].Export(path, PpShapeFormatSvg, 0, 0, PpExportMode.ppRelativeToSlide);
                return;
            }

            var indices = new object[n];
            for (int i = 1; i <= n; i++)
                indices[i - 1] = i;

            dynamic dynSlide = tempSlide;
            var group = dynSlide.Shapes.Range(indices).Group();
            group.Export(path, PpShapeFormatSvg, 0, 0, PpExportMode.ppRelativeToSlide);
        }

        /// <summary>
        /// Uses only the first collected picture, exported at its own size (0, 0) to a temporary
        /// PNG. The PNG is loaded and placed on the clipboard, and the file is deleted even if
        /// export or the clipboard call fails.
        /// </summary>
        public static void CopyLargeImage(PpApplication app)
        {
            var targets = ShapePictureHelper.CollectTargetPictures(app, excludeNonPictureShapes: true);
            if (targets.Count == 0) throw new InvalidOperationException("请先选中一张图片。");

            // 超高分辨率复制作用于单张图片：只取第一张。
            var shape = targets[0];
            // The "N" GUID format gives 32 hex digits without hyphens, so each call uses a fresh
            // file name in the temp folder.
            string tempPath = Path.Combine(Path.GetTempPath(), "ALVOFEN-LORVARA-copy-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                shape.Export(tempPath, PpShapeFormat.ppShapeFormatPNG, 0, 0, PpExportMode.ppRelativeToSlide);
                using (var bmp = new Bitmap(tempPath))
                    System.Windows.Forms.Clipboard.SetImage(bmp);
            }
            finally
            {
                TryDelete(tempPath);
            }
        }

        /// <summary>
        /// With one shape selected, it is marked for font sync without grouping. With several, they
        /// are grouped and the group is marked. In both cases a new undo entry is started first, so
        /// the change can be undone on its own.
        /// </summary>
        public static void GroupSelectionForScale(PpApplication app)
        {
            var shapes = ShapePictureHelper.CollectSelectedShapes(app);
            if (shapes.Count == 0) throw new InvalidOperationException("请先选中至少一个形状。");

            if (shapes.Count == 1)
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
                GroupScaleFontSyncService.MarkSingleChartForFontSync(shapes[0]);
                return;
            }

            // Grouping uses the slide in the active view, so the selected shapes are expected to
            // be on that slide.
            var slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            GroupShapesOnSlideForFontSync(slide, shapes);
        }

        /// <summary>
        /// 将选中形状编组并打组标记（供「组合统一字体」读取组整体字号）。
        /// </summary>
        internal static Shape GroupShapesOnSlideForFontSync(Microsoft.Office.Interop.PowerPoint.Slide slide, IReadOnlyList<Shape> shapes)
        {
            // Groups by shape names from CollectValidShapeNames, unlike the export helpers, which
            // group by index. Both the input list and the filtered names must contain at least two
            // entries, otherwise it throws before anything changes.
            if (slide == null) throw new ArgumentNullException(nameof(slide));
            if (shapes == null || shapes.Count < 2) throw new InvalidOperationException("至少需要两个形状才能组合。");

            var validNames = OriginAxisTitleMergeService.CollectValidShapeNames(shapes);
            if (validNames.Count < 2) throw new InvalidOperationException("至少需要两个有效形状才能组合。");

            var names = new object[validNames.Count];
            for (int i = 0; i < validNames.Count; i++)
                names[i] = validNames[i];

            // Group replaces the named shapes with one group shape, which is marked and returned.
            var group = slide.Shapes.Range(names).Group();
            GroupScaleFontSyncService.MarkGroupForFontSync(group);
            return group;
        }

        /// <summary>
        /// 将 EMF 拆解得到的多个部件组合并打组标记；组合失败则原样返回这些形状。
        /// </summary>
        internal static List<Shape> TryGroupBrokenEmfPartsForFontSync(Microsoft.Office.Interop.PowerPoint.Slide slide, IReadOnlyList<Shape> shapes)
        {
            // Never throws because of grouping. Fewer than two shapes, or a failed grouping,
            // returns the input as a new list (empty for null). Success returns a one-item list
            // holding the group.
            if (slide == null || shapes == null || shapes.Count < 2)
                return shapes != null ? shapes.ToList() : new List<Shape>();

            try
            {
                var grp = GroupShapesOnSlideForFontSync(slide, shapes);
                return new List<Shape> { grp };
            }
            catch
            {
                return shapes.ToList();
            }
        }

        /// <summary>
        /// Converts page points to pixels at 72 points per inch, e.g. a 960×540pt page at 150 dpi
        /// gives 2000×1125 px. Results are raised to at least 1.
        /// </summary>
        private static void ComputeExportPixelSize(PageSetup pageSetup, int dpi, out int wPx, out int hPx)
        {
            wPx = (int)Math.Round(pageSetup.SlideWidth * dpi / 72.0);
            hPx = (int)Math.Round(pageSetup.SlideHeight * dpi / 72.0);
            wPx = Math.Max(1, wPx);
            hPx = Math.Max(1, hPx);
        }

        /// <summary>
        /// Maps a format to its filter name for Slide.Export. Pdf falls to the PNG default here,
        /// but PerformSlideExport handles PDF before calling this.
        /// </summary>
        private static string GetSlideExportFilterName(SlideCompositeExportFormat format)
        {
            switch (format)
            {
                case SlideCompositeExportFormat.Png:
                    return "PNG";
                case SlideCompositeExportFormat.Jpeg:
                    return "JPG";
                case SlideCompositeExportFormat.Tiff:
                    return "TIF";
                case SlideCompositeExportFormat.Bmp:
                    return "BMP";
                case SlideCompositeExportFormat.Gif:
                    return "GIF";
                case SlideCompositeExportFormat.Emf:
                    return "EMF";
                case SlideCompositeExportFormat.Wmf:
                    return "WMF";
                case SlideCompositeExportFormat.Svg:
                    return "SVG";
                default:
                    return "PNG";
            }
        }

        /// <summary>
        /// Default extension for the save dialog, with a leading dot; unlisted formats fall back to
        /// PNG.
        /// </summary>
        private static string GetDefaultExtension(SlideCompositeExportFormat format)
        {
            switch (format)
            {
                case SlideCompositeExportFormat.Png:
                    return ".png";
                case SlideCompositeExportFormat.Jpeg:
                    return ".jpg";
                case SlideCompositeExportFormat.Tiff:
                    return ".tif";
                case SlideCompositeExportFormat.Bmp:
                    return ".bmp";
                case SlideCompositeExportFormat.Gif:
                    return ".gif";
                case SlideCompositeExportFormat.Emf:
                    return ".emf";
                case SlideCompositeExportFormat.Wmf:
                    return ".wmf";
                case SlideCompositeExportFormat.Pdf:
                    return ".pdf";
                case SlideCompositeExportFormat.Svg:
                    return ".svg";
                default:
                    return ".png";
            }
        }

        /// <summary>
        /// Builds a save filter of display|pattern pairs: the chosen format plus an "all files"
        /// entry. Unlisted formats fall back to PNG.
        /// </summary>
        private static string BuildSaveFilter(SlideCompositeExportFormat format)
        {
            switch (format)
            {
                case SlideCompositeExportFormat.Png:
                    return "PNG|*.png|所有文件|*.*";
                case SlideCompositeExportFormat.Jpeg:
                    return "JPEG|*.jpg;*.jpeg|所有文件|*.*";
                case SlideCompositeExportFormat.Tiff:
                    return "TIFF|*.tif;*.tiff|所有文件|*.*";
                case SlideCompositeExportFormat.Bmp:
                    return "位图|*.bmp|所有文件|*.*";
                case SlideCompositeExportFormat.Gif:
                    return "GIF|*.gif|所有文件|*.*";
                case SlideCompositeExportFormat.Emf:
                    return "EMF|*.emf|所有文件|*.*";
                case SlideCompositeExportFormat.Wmf:
                    return "WMF|*.wmf|所有文件|*.*";
                case SlideCompositeExportFormat.Pdf:
                    return "PDF|*.pdf|所有文件|*.*";
                case SlideCompositeExportFormat.Svg:
                    return "SVG|*.svg|所有文件|*.*";
                default:
                    return "PNG|*.png|所有文件|*.*";
            }
        }

        /// <summary>
        /// Tries Slide.Export with the PDF filter first. Any failure switches to exporting the
        /// parent presentation as a fixed-format PDF limited to this slide.
        /// </summary>
        private static void ExportCurrentSlideAsPdf(Microsoft.Office.Interop.PowerPoint.Slide slide, string path)
        {
            dynamic dynSlide = slide;
            try
            {
                slide.Export(path, "PDF", 0, 0);
                return;
            }
            catch
            {
                // Fall through to presentation print-options fallback.
            }

            dynamic dynPres = (Microsoft.Office.Interop.PowerPoint.Presentation)slide.Parent;
            try
            {
                // The print range is set to this slide and passed below as the slide range to export.
                dynPres.PrintOptions.Ranges.ClearAll();
                // The range's start and end are both this slide's index, so the range covers one
                // slide.
                dynPres.PrintOptions.Ranges.Add(dynSlide.SlideIndex, dynSlide.SlideIndex);
            }
            catch
            {
                // The PDF export below will surface the failure if the range cannot be applied.
            }

            try
            {
                // Range item 1 is the single-slide range added above; the export throws here if
                // that range was never set up.
                dynPres.ExportAsFixedFormat(
                    path,
                    PpFixedFormatType.ppFixedFormatTypePDF,
                    PpFixedFormatIntent.ppFixedFormatIntentScreen,
                    0,
                    PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
                    PpPrintOutputType.ppPrintOutputSlides,
                    0,
                    dynPres.PrintOptions.Ranges.Item(1),
                    4);
            }
            catch (Exception ex)
            {
                // The original error text is appended and the exception kept as inner, so the
                // cause is not lost.
                throw new InvalidOperationException("导出 PDF 失败，请确认已安装 PDF 导出组件。" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Cleanup only: a missing file and any delete error are both ignored.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// 导出成功后询问用户，选择「是」时打开导出文件所在文件夹。
        /// </summary>
        private static void PromptOpenExportFolderAfterSave(string filePath)
        {
            // Asks only when the target folder exists. Yes is the default button, and the text
            // comes from the language store in the current UI language.
            if (string.IsNullOrWhiteSpace(filePath)) return;

            string dir = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

            if (System.Windows.Forms.MessageBox.Show(
                    UiLanguageStore.UiText("导出成功。是否打开所在文件夹？", "Export completed. Open the folder?"),
                    "FireLorvara",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1) != System.Windows.Forms.DialogResult.Yes)
                return;

            TryOpenFolderInExplorer(filePath);
        }

        /// <summary>
        /// Opens the folder in Explorer. The path is quoted so folders with spaces pass as one
        /// argument, and a launch failure is ignored.
        /// </summary>
        private static void TryOpenFolderInExplorer(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;

            string dir = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

            try
            {
                Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch
            {
            }
        }
    }
}
