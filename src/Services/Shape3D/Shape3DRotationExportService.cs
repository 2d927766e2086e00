/*
 * Generates a rotation sequence of the selected shapes on the active PowerPoint slide, as
 * duplicated slides, PNG frames, a GIF, an MP4 or any mix of these. Run validates options and
 * paths, remembers the selected shape names, then loops once per frame. Each pass reselects those
 * shapes, optionally sets auto-advance, exports the slide when images are wanted, duplicates the
 * slide when slides are requested, and rotates the selection by one step. Afterwards it either
 * restores the source pose or returns to the source slide, then composes the GIF or MP4 from the
 * PNGs. The finally block restores screen updating and deletes any temporary frame folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services.Shape3D
{
    internal static class Shape3DRotationExportService
    {
        /// <summary>
        /// Office tri-state values, set on transition properties through dynamic binding.
        /// </summary>
        private const int MsoTrue = -1;
        private const int MsoFalse = 0;

        internal static Shape3DRotationExportResult Run(
            Application app,
            Shape3DRotationExportOptions options,
            string pngFolder,
            string gifPath,
            string mp4Path)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            // A null options argument runs with the defaults, which request slides only.
            options = options ?? new Shape3DRotationExportOptions();

            if (!options.CreateSlides
                && !options.ExportPngSequence
                && !options.ExportGif
                && !options.ExportMp4)
            {
                throw new InvalidOperationException("请至少勾选一种输出方式。");
            }

            // Clamped to 2..360 regardless of the incoming value, e.g. 1 becomes 2 and 500 becomes
            // 360.
            var frameCount = Math.Max(2, Math.Min(360, options.FrameCount));
            var totalDeg = options.TotalAngleDeg;
            if (Math.Abs(totalDeg) < 0.01f)
                throw new InvalidOperationException("总角度不能为 0。");

            bool wantsExportImages = options.ExportPngSequence || options.ExportGif || options.ExportMp4;

            string exportFolder = null;
            bool usedTempPngFolder = false;
            // A user PNG folder is used directly. GIF or MP4 alone renders into a unique temp
            // folder, which the finally block deletes.
            if (wantsExportImages)
            {
                if (options.ExportPngSequence)
                {
                    if (string.IsNullOrWhiteSpace(pngFolder))
                        throw new InvalidOperationException("请选择 PNG 导出文件夹。");
                    exportFolder = pngFolder;
                    Directory.CreateDirectory(exportFolder);
                }
                else
                {
                    exportFolder = Path.Combine(Path.GetTempPath(), "EVNERIA_rot_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(exportFolder);
                    usedTempPngFolder = true;
                }
            }

            if (options.ExportGif && string.IsNullOrWhiteSpace(gifPath))
                throw new InvalidOperationException("请指定 GIF 保存路径。");
            if (options.ExportMp4 && string.IsNullOrWhiteSpace(mp4Path))
                throw new InvalidOperationException("请指定 MP4 保存路径。");

            // The step divides the full angle by the frame count, so 360° over 36 frames gives 10°
            // per step. The last frame sits at 350°, one step short of the first, so the sequence
            // loops without a repeated frame.
            var stepDeg = totalDeg / frameCount;
            ResolveAxisDelta(options.Axis, stepDeg, out var dx, out var dy, out var dz);

            var window = ((_Application)app).ActiveWindow;
            if (window == null || window.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            // 记住用户选中的名称（源页中的名字）
            var capturedNames = CaptureSelectedNames(app);
            if (capturedNames.Count == 0)
                throw new InvalidOperationException("请先选中要旋转的对象（组合或球+树突均可）。");

            // Transparency is kept only when the PNG sequence is the sole image output; with a GIF
            // or MP4 requested, the frames are exported opaque.
            var exportOptions = new SlideCompositeExportOptions
            {
                Dpi = Math.Max(48, Math.Min(600, options.PngDpi)),
                Format = SlideCompositeExportFormat.Png,
                PngTransparentBackground = options.PngTransparentBackground
                    && options.ExportPngSequence && !options.ExportGif && !options.ExportMp4
            };

            // Called once, before the first change to the presentation.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var pngPaths = new List<string>(frameCount);
            bool screenUpdatingTouched = false;
            bool priorScreenUpdating = true;
            // 仅生成幻灯片时关闭屏幕刷新；导出图片需要真实刷新
            bool needsSeriesOnSlides = options.CreateSlides && !wantsExportImages;

            try
            {
                if (needsSeriesOnSlides)
                {
                    try
                    {
                        dynamic dApp = app;
                        priorScreenUpdating = (bool)dApp.ScreenUpdating;
                        dApp.ScreenUpdating = false;
                        screenUpdatingTouched = true;
                    }
                    catch { }
                }
                // Remembered so the view can return to the source slide after the duplicates have
                // moved it forward.
                var originalSlideIndex = ((Slide)window.View.Slide).SlideIndex;
                // Counts the source slide plus each duplicate, so with slides enabled it ends
                // equal to the frame count.
                var slideIndex = 1;

                for (var i = 0; i < frameCount; i++)
                {
                    // Re-read on each pass because GotoSlide below moves the view to the newest
                    // duplicate.
                    var pageSlide = (Slide)window.View.Slide;
                    // Names captured on the source slide are looked up again here, since the
                    // shapes on a duplicated slide are different objects.
                    EnsureSelectionOnSlide(pageSlide, capturedNames);

                    if (options.ApplyAutoAdvance && options.CreateSlides)
                        TryApplyAutoAdvance(pageSlide, options.AdvanceSeconds);

                    if (wantsExportImages)
                    {
                        TryEnsureViewReadyForExport(app);
                        // File names are 1-based and zero-padded to three digits, e.g. index 0
                        // writes rot_001.png, so file order matches frame order.
                        var pngName = string.Format(
                            CultureInfo.InvariantCulture, "rot_{0:D3}.png", i + 1);
                        var pngPath = Path.Combine(exportFolder, pngName);
                        ImageMiscService.ExportSlideToPath(pageSlide, pngPath, exportOptions);
                        pngPaths.Add(pngPath);
                    }

                    // The last frame is exported but neither duplicated nor rotated, so frameCount
                    // frames need only frameCount - 1 rotations.
                    if (i >= frameCount - 1)
                        break;

                    if (options.CreateSlides)
                    {
                        // Duplicate returns a one-based range. The copy is then shown and its
                        // shapes are selected before the rotation step.
                        Slide duplicated = ((_Slide)pageSlide).Duplicate()[1];
                        if (duplicated == null)
                            throw new InvalidOperationException("复制幻灯片失败。");
                        window.View.GotoSlide(duplicated.SlideIndex);
                        EnsureSelectionOnSlide(duplicated, capturedNames);
                        slideIndex++;
                    }

                    // This call is given the application and no shapes; the reselection above is
                    // done right before it. Without slides, each step rotates the same shapes on
                    // the source slide again.
                    Shape3DRotationService.IncrementRotation(app, dx, dy, dz, false);
                }

                if (!options.CreateSlides)
                {
                    // 仅导出时恢复源页对象的初始姿态
                    var backDeg = -stepDeg * (frameCount - 1);
                    ResolveAxisDelta(options.Axis, backDeg, out var bx, out var by, out var bz);
                    EnsureSelectionOnSlide((Slide)window.View.Slide, capturedNames);
                    Shape3DRotationService.IncrementRotation(app, bx, by, bz, false);
                }
                else
                {
                    // Returning to the source slide is best effort, and a failure here does not
                    // stop the export.
                    try
                    {
                        window.View.GotoSlide(originalSlideIndex);
                        EnsureSelectionOnSlide((Slide)window.View.Slide, capturedNames);
                    }
                    catch { }
                }

                // The same delay feeds both the GIF and the MP4. It is floored at 0.03 s but,
                // unlike the slide advance time, not capped at 5 s.
                var gifDelay = Math.Max(0.03f, options.AdvanceSeconds);
                if (options.ExportGif)
                {
                    Media.FrameSequenceComposer.WriteGif(pngPaths, gifPath, gifDelay);
                }
                if (options.ExportMp4)
                {
                    Media.FrameSequenceComposer.WriteMp4(pngPaths, mp4Path, gifDelay);
                }

                return new Shape3DRotationExportResult
                {
                    FrameCount = frameCount,
                    SlideCount = options.CreateSlides ? slideIndex : 0,
                    PngFolder = options.ExportPngSequence ? exportFolder : null,
                    GifPath = options.ExportGif ? gifPath : null,
                    Mp4Path = options.ExportMp4 ? mp4Path : null
                };
            }
            finally
            {
                // Restored only when this call turned screen updating off, using the value read
                // beforehand.
                if (screenUpdatingTouched)
                {
                    try
                    {
                        dynamic dApp = app;
                        dApp.ScreenUpdating = priorScreenUpdating;
                    }
                    catch { }
                }

                // 临时 PNG 仅用于导出动画，结束后删除；用户选择的 PNG 文件夹保留
                if (usedTempPngFolder && !string.IsNullOrEmpty(exportFolder) && Directory.Exists(exportFolder))
                {
                    try { Directory.Delete(exportFolder, true); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns the chosen folder, or null when the dialog is cancelled.
        /// </summary>
        internal static string TryPickPngFolder(IWin32Window owner)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择 PNG 序列导出文件夹";
                dialog.ShowNewFolderButton = true;
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Suggests rotation.gif and prompts before overwriting; it returns null on cancel.
        /// TryPickMp4Path does the same for MP4.
        /// </summary>
        internal static string TryPickGifPath(IWin32Window owner)
        {
            using (var dialog = new SaveFileDialog
            {
                Title = "保存旋转动画 GIF",
                Filter = "GIF 动画|*.gif",
                DefaultExt = "gif",
                FileName = "rotation.gif",
                AddExtension = true,
                OverwritePrompt = true
            })
            {
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        internal static string TryPickMp4Path(IWin32Window owner)
        {
            using (var dialog = new SaveFileDialog
            {
                Title = "保存旋转动画 MP4",
                Filter = "MP4 视频|*.mp4",
                DefaultExt = "mp4",
                FileName = "rotation.mp4",
                AddExtension = true,
                OverwritePrompt = true
            })
            {
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        /// <summary>
        /// Forces screen updating back on and lets pending window messages run, so the slide is
        /// redrawn with the latest rotation before it is exported. A failure in either step is
        /// ignored.
        /// </summary>
        private static void TryEnsureViewReadyForExport(Application app)
        {
            try
            {
                dynamic d = app;
                d.ScreenUpdating = true;
            }
            catch { }
            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            catch { }
        }

        /// <summary>
        /// Exactly one component carries the step. X and Z map to themselves, and any other axis
        /// value rotates around Y; for example, X with 10 gives (10, 0, 0).
        /// </summary>
        private static void ResolveAxisDelta(RotationAxis axis, float stepDeg, out float dx, out float dy, out float dz)
        {
            dx = dy = dz = 0f;
            switch (axis)
            {
                case RotationAxis.X:
                    dx = stepDeg;
                    break;
                case RotationAxis.Z:
                    dz = stepDeg;
                    break;
                default:
                    dy = stepDeg;
                    break;
            }
        }

        /// <summary>
        /// Shapes whose Name throws or is empty are skipped. Duplicate names are kept once, in
        /// first-seen order, using ordinal comparison.
        /// </summary>
        private static List<string> CaptureSelectedNames(Application app)
        {
            var names = new List<string>();
            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var shape in selected)
            {
                string name;
                try { name = shape.Name; }
                catch { continue; }
                if (string.IsNullOrEmpty(name))
                    continue;
                if (seen.Add(name))
                    names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Keeps only the names that resolve on this slide, because indexing Shapes with a missing
        /// name throws. Fails if none remain.
        /// </summary>
        private static void EnsureSelectionOnSlide(Slide slide, IList<string> names)
        {
            if (slide == null || names == null || names.Count == 0)
                throw new InvalidOperationException("无法在目标页上定位对象。");

            var valid = new List<string>();
            foreach (var name in names)
            {
                try
                {
                    _ = ((_Slide)slide).Shapes[name];
                    valid.Add(name);
                }
                catch { }
            }

            if (valid.Count == 0)
                throw new InvalidOperationException("复制页后找不到原选中对象（名称可能冲突）。请改选组合容器后再试。");

            try
            {
                // A single shape is selected directly; several are selected together through a
                // name range.
                if (valid.Count == 1)
                {
                    dynamic shape = ((_Slide)slide).Shapes[valid[0]];
                    shape.Select();
                }
                else
                {
                    dynamic range = ((_Slide)slide).Shapes.Range(valid.ToArray());
                    range.Select();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法重新选中旋转对象：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Makes the slide advance automatically after the seconds value, clamped to 0.03–5,
        /// instead of on click. Any error is ignored.
        /// </summary>
        private static void TryApplyAutoAdvance(Slide slide, float seconds)
        {
            if (slide == null)
                return;
            try
            {
                dynamic transition = ((_Slide)slide).SlideShowTransition;
                transition.AdvanceOnTime = MsoTrue;
                transition.AdvanceOnClick = MsoFalse;
                transition.AdvanceTime = Math.Max(0.03f, Math.Min(5f, seconds));
            }
            catch { }
        }
    }
}
