/*
 * Builds a frame-by-frame spike animation from a selected hub-and-spike structure, one slide per
 * frame, and can also write the frames as a PNG sequence, a GIF or an MP4. Run validates the
 * options, collects the hub and its ordered spikes, then hands off to one of three mode runners.
 * Each runner records the shape names first and then loops over frames. In each frame it re-finds
 * the shapes by name on the slide now shown, changes them, exports the frame, then duplicates the
 * slide and moves to the copy. After the loop it composes the media, returns to the first slide,
 * optionally restores the shapes and builds the result; a temporary frame folder is deleted in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using EVNERIA.Services.Media;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 球形阵列刺突按序出现动画；每帧一页，支持 PNG / GIF / MP4。
    /// 出现动画：帧 0 出第 1～N 个刺突，帧 1 再出 N+1～2N，直至全部出现（共 ceil(总数/每帧数) 帧）。
    /// 伸长动画：每帧一页，刺突长度系数由起始百分比线性变化到结束百分比。
    /// </summary>
    internal static class SphereSpikeGrowthExportService
    {
        /// <summary>
        /// Office tri-state values, written to and compared with COM properties such as
        /// Shape.Visible and the slide transition flags.
        /// </summary>
        private const int MsoTrue = -1;
        private const int MsoFalse = 0;

        /// <summary>
        /// Entry point. It throws when app is null, when no output kind is selected, or when the
        /// selection does not give a hub with at least one spike. Null options are replaced by
        /// defaults, and the defaults still have to pass the output check.
        /// </summary>
        internal static SphereSpikeGrowthExportResult Run(
            Application app,
            SphereSpikeGrowthExportOptions options,
            string pngFolder,
            string gifPath,
            string mp4Path)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));

            options = options ?? new SphereSpikeGrowthExportOptions();
            if (!options.CreateSlides && !options.ExportPngSequence && !options.ExportGif && !options.ExportMp4)
                throw new InvalidOperationException("请至少勾选一种输出方式。");

            // The spike order from this call is the order in which Appear mode reveals spikes. It
            // is also the index that pairs each spike with its saved pose in the other modes.
            if (!SpikeMeshOrbitSync.TryCollectOrderedSpikes(app, out Shape hub, out List<Shape> spikes)
                || spikes.Count == 0)
            {
                throw new InvalidOperationException(
                    "请先选中绑球刺突结构（中心大球或任一刺突）。需先用「球形阵列」并勾选绑到大球。");
            }

            // Any mode value other than Elongate or RadialFade falls through to the appear
            // animation.
            switch (options.Mode)
            {
                case SphereSpikeGrowthMode.Elongate:
                    return RunElongate(app, options, hub, spikes, pngFolder, gifPath, mp4Path);
                case SphereSpikeGrowthMode.RadialFade:
                    return RunRadialFade(app, options, hub, spikes, pngFolder, gifPath, mp4Path);
                default:
                    return RunAppear(app, options, hub, spikes, pngFolder, gifPath, mp4Path);
            }
        }

        // ------------------------------------------------------------------
        // 出现
        // ------------------------------------------------------------------

        private static SphereSpikeGrowthExportResult RunAppear(
            Application app,
            SphereSpikeGrowthExportOptions options,
            Shape hub,
            List<Shape> spikes,
            string pngFolder,
            string gifPath,
            string mp4Path)
        {
            // Spikes per frame is clamped to 1..50. Example: 23 spikes at 5 per frame gives
            // (23+4)/5 = 5 frames, and StartFromEmpty adds a leading frame with no spikes, making
            // 6.
            int per = Math.Max(1, Math.Min(50, options.SpikesPerFrame));
            int appearFrames = (spikes.Count + per - 1) / per;
            int frameCount = Math.Max(1, options.StartFromEmpty ? appearFrames + 1 : appearFrames);

            PrepareRaster(options, pngFolder, gifPath, mp4Path,
                out bool needRaster, out bool keepPng, out string frameDir, out bool ownTempDir);

            var window = app.ActiveWindow;
            var slide0 = (Slide)window.View.Slide;
            // Names are captured because later frames are built on duplicated slides, whose shapes
            // are different COM objects that carry the same names. The visibility snapshot is read
            // before anything is changed, and RestoreAppear uses it.
            string hubName = SafeName(hub);
            var spikeNames = CaptureNames(spikes);
            bool[] originalVisibility = CaptureVisibility(spikes);

            // Called once, before any slide or shape is changed by the run.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var framePaths = new List<string>(frameCount);
            int firstSlideIndex = slide0.SlideIndex;
            // The original slide counts as the first frame's slide; each duplicate adds one.
            int createdSlideCount = 1;

            try
            {
                // Each iteration works on the slide shown in the window, which after the first
                // frame is the copy made at the end of the previous iteration.
                for (int frame = 0; frame < frameCount; frame++)
                {
                    var slide = (Slide)window.View.Slide;
                    // Falls back to the originally selected hub when its name does not resolve on
                    // this slide.
                    var currentHub = ResolveByName(slide, hubName) ?? hub;
                    // Names that do not resolve are dropped, so this list can be shorter than the
                    // original and later entries shift down.
                    var currentSpikes = ResolveSpikesByName(slide, spikeNames);
                    if (currentSpikes.Count == 0)
                        throw new InvalidOperationException("复制页后找不到刺突对象。");

                    // Example with 23 spikes, 5 per frame and StartFromEmpty: frame 0 shows 0,
                    // frame 1 shows 5, and frame 5 asks for 25, which is clamped to 23.
                    int visibleCount = ComputeVisibleSpikeCount(
                        frame,
                        currentSpikes.Count,
                        per,
                        options.StartFromEmpty);

                    // State is set before export and before duplication, so the copy starts from
                    // this frame's visibility. The next frame then only widens the visible prefix.
                    ApplySpikeVisibility(currentSpikes, visibleCount);
                    ShapeVisibilityService.TryApplyVisible(currentHub, true);

                    ExportAndMaybeDuplicate(
                        app,
                        options,
                        slide,
                        needRaster,
                        frameDir,
                        frame,
                        frameCount,
                        framePaths,
                        ref createdSlideCount,
                        window);
                }

                FinishMedia(options, framePaths, gifPath, mp4Path);

                GotoSlideSafe(window, firstSlideIndex);
                // With slides created, only the first slide is put back; the copies keep their
                // frame states.
                if (options.RestoreVisibility)
                    RestoreAppear(window, slide0, firstSlideIndex, options.CreateSlides, hubName, spikeNames, originalVisibility);

                return BuildResult(frameCount, spikes.Count, options, createdSlideCount, keepPng, frameDir, gifPath, mp4Path);
            }
            finally
            {
                CleanupTemp(ownTempDir, frameDir);
            }
        }

        // ------------------------------------------------------------------
        // 伸长
        // ------------------------------------------------------------------

        private static SphereSpikeGrowthExportResult RunElongate(
            Application app,
            SphereSpikeGrowthExportOptions options,
            Shape hub,
            List<Shape> spikes,
            string pngFolder,
            string gifPath,
            string mp4Path)
        {
            // At least 2 frames so that the first frame sits at the start length and the last at
            // the end length; at most 360.
            int frameCount = Math.Max(2, Math.Min(360, options.ElongateFrameCount));
            // Percentages become factors clamped to 0.01..3, and the end factor is raised to at
            // least the start factor. Example: start 20, end 100 over 5 frames gives factors 0.2,
            // 0.4, 0.6, 0.8 and 1.0.
            float startF = Math.Max(0.01f, Math.Min(3f, options.StartLengthPercent / 100f));
            float endF = Math.Max(startF, Math.Min(3f, options.EndLengthPercent / 100f));

            // Every spike is made visible first, so the elongation shows all spikes whatever their
            // earlier visibility.
            foreach (var s in spikes)
                ShapeVisibilityService.TryApplyVisible(s, true);
            ShapeVisibilityService.TryApplyVisible(hub, true);

            var slide0 = (Slide)app.ActiveWindow.View.Slide;
            var basePoses = new SpikeLengthPose[spikes.Count];
            for (int i = 0; i < spikes.Count; i++)
            {
                // Each spike is relocked to the hub before its pose is read, so the base pose
                // reflects the relocked placement.
                SpikeMeshOrbitSync.TryRelockSpike(spikes[i], slide0, hub, false);
                // Poses are stored by position and later paired with resolved spikes by index. The
                // pairing holds while every captured name resolves on the slide.
                basePoses[i] = CaptureLengthPose(spikes[i], hub);
            }

            PrepareRaster(options, pngFolder, gifPath, mp4Path,
                out bool needRaster, out bool keepPng, out string frameDir, out bool ownTempDir);

            var window = app.ActiveWindow;
            var baseSlide = (Slide)window.View.Slide;
            string hubName = SafeName(hub);
            var spikeNames = CaptureNames(spikes);

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var framePaths = new List<string>(frameCount);
            int firstSlideIndex = baseSlide.SlideIndex;
            int createdSlideCount = 1;

            try
            {
                for (int frame = 0; frame < frameCount; frame++)
                {
                    var slide = (Slide)window.View.Slide;
                    var currentHub = ResolveByName(slide, hubName) ?? hub;
                    var currentSpikes = ResolveSpikesByName(slide, spikeNames);
                    if (currentSpikes.Count == 0)
                        throw new InvalidOperationException("复制页后找不到刺突对象。");

                    // t runs from 0 on the first frame to 1 on the last.
                    float t = frameCount <= 1 ? 1f : frame / (float)(frameCount - 1);
                    float factor = startF + (endF - startF) * t;

                    for (int i = 0; i < currentSpikes.Count; i++)
                    {
                        // Spikes past the end of the saved poses take a pose read from their
                        // current state instead.
                        var pose = i < basePoses.Length ? basePoses[i] : CaptureLengthPose(currentSpikes[i], currentHub);
                        // Every frame scales from the base pose rather than from the previous
                        // frame, so sizes do not compound across frames.
                        ApplyLengthFactor(currentSpikes[i], pose, factor, currentHub, slide);
                        ShapeVisibilityService.TryApplyVisible(currentSpikes[i], true);
                    }

                    ShapeVisibilityService.TryApplyVisible(currentHub, true);

                    ExportAndMaybeDuplicate(
                        app,
                        options,
                        slide,
                        needRaster,
                        frameDir,
                        frame,
                        frameCount,
                        framePaths,
                        ref createdSlideCount,
                        window);
                }

                FinishMedia(options, framePaths, gifPath, mp4Path);

                GotoSlideSafe(window, firstSlideIndex);
                if (options.RestoreVisibility)
                    RestoreElongate(window, baseSlide, firstSlideIndex, options.CreateSlides, hubName, spikeNames, basePoses);

                return BuildResult(frameCount, spikes.Count, options, createdSlideCount, keepPng, frameDir, gifPath, mp4Path);
            }
            finally
            {
                CleanupTemp(ownTempDir, frameDir);
            }
        }

        // ------------------------------------------------------------------
        // 径向渐显
        // ------------------------------------------------------------------

        private static SphereSpikeGrowthExportResult RunRadialFade(
            Application app,
            SphereSpikeGrowthExportOptions options,
            Shape hub,
            List<Shape> spikes,
            string pngFolder,
            string gifPath,
            string mp4Path)
        {
            // This mode uses the elongate frame count, with the same 2..360 clamp.
            int frameCount = Math.Max(2, Math.Min(360, options.ElongateFrameCount));
            // The end percent is clamped here to 0.01..1 and used as the final reveal fraction.
            // Example: end 80 over 5 frames gives fractions 0, 0.2, 0.4, 0.6 and 0.8.
            float frozenScale = Math.Max(0.01f, Math.Min(1f, options.EndLengthPercent / 100f));

            foreach (var s in spikes)
                ShapeVisibilityService.TryApplyVisible(s, true);
            ShapeVisibilityService.TryApplyVisible(hub, true);

            // Snapshots are taken from the original shapes before any reveal is applied, and
            // RestoreRadialFade writes them back.
            var basePoses = new SpikeRadialRevealHelper.SpikePoseSnap[spikes.Count];
            for (int i = 0; i < spikes.Count; i++)
                basePoses[i] = SpikeRadialRevealHelper.Capture(spikes[i], hub);

            PrepareRaster(options, pngFolder, gifPath, mp4Path,
                out bool needRaster, out bool keepPng, out string frameDir, out bool ownTempDir);

            var window = app.ActiveWindow;
            var slide0 = (Slide)window.View.Slide;
            string hubName = SafeName(hub);
            var spikeNames = CaptureNames(spikes);

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var framePaths = new List<string>(frameCount);
            int firstSlideIndex = slide0.SlideIndex;
            int createdSlideCount = 1;

            try
            {
                for (int frame = 0; frame < frameCount; frame++)
                {
                    var slide = (Slide)window.View.Slide;
                    var currentHub = ResolveByName(slide, hubName) ?? hub;
                    var currentSpikes = ResolveSpikesByName(slide, spikeNames);
                    if (currentSpikes.Count == 0)
                        throw new InvalidOperationException("复制页后找不到刺突对象。");

                    float t = frameCount <= 1 ? 1f : frame / (float)(frameCount - 1);
                    // The reveal fraction starts at 0 on the first frame and reaches frozenScale
                    // on the last.
                    float revealFraction = frozenScale * t;

                    for (int i = 0; i < currentSpikes.Count; i++)
                    {
                        var snap = i < basePoses.Length
                            ? basePoses[i]
                            : SpikeRadialRevealHelper.Capture(currentSpikes[i], currentHub);
                        SpikeRadialRevealHelper.ApplyReveal(
                            currentSpikes[i],
                            currentHub,
                            revealFraction,
                            snap);
                    }

                    ShapeVisibilityService.TryApplyVisible(currentHub, true);

                    ExportAndMaybeDuplicate(
                        app,
                        options,
                        slide,
                        needRaster,
                        frameDir,
                        frame,
                        frameCount,
                        framePaths,
                        ref createdSlideCount,
                        window);
                }

                FinishMedia(options, framePaths, gifPath, mp4Path);

                GotoSlideSafe(window, firstSlideIndex);
                if (options.RestoreVisibility)
                    RestoreRadialFade(window, slide0, firstSlideIndex, options.CreateSlides, hubName, spikeNames, basePoses);

                return BuildResult(frameCount, spikes.Count, options, createdSlideCount, keepPng, frameDir, gifPath, mp4Path);
            }
            finally
            {
                CleanupTemp(ownTempDir, frameDir);
            }
        }

        /// <summary>第 frameIndex 帧（0 基）应可见的刺突数量；结束帧始终为全部刺突数。</summary>
        internal static int ComputeVisibleSpikeCount(int frameIndex, int spikeCount, int perFrame, bool startFromEmpty)
        {
            // With no spikes the result is 0 whatever the frame.
            if (spikeCount <= 0)
                return 0;
            perFrame = Math.Max(1, perFrame);
            // Without StartFromEmpty the first frame already shows perFrame spikes. Example: 12
            // spikes, 5 per frame gives 5, 10, 12 on frames 0, 1, 2.
            int v = startFromEmpty
                ? frameIndex * perFrame
                : (frameIndex + 1) * perFrame;
            return Math.Max(0, Math.Min(spikeCount, v));
        }

        /// <summary>
        /// The PNG folder picker is shared with the rotation export.
        /// </summary>
        internal static string TryPickPngFolder(IWin32Window owner) => Shape3DRotationExportService.TryPickPngFolder(owner);

        /// <summary>
        /// Returns null when the dialog is cancelled. A blank GIF path then makes PrepareRaster
        /// throw if GIF output is selected.
        /// </summary>
        internal static string TryPickGifPath(IWin32Window owner)
        {
            using var dlg = new SaveFileDialog
            {
                Title = "保存生长动画 GIF",
                Filter = "GIF 动画|*.gif",
                DefaultExt = "gif",
                FileName = "spike_growth.gif",
                AddExtension = true,
                OverwritePrompt = true
            };
            return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.FileName : null;
        }

        /// <summary>
        /// Returns null when the dialog is cancelled, and PrepareRaster rejects a blank MP4 path
        /// when MP4 output is selected.
        /// </summary>
        internal static string TryPickMp4Path(IWin32Window owner)
        {
            using var dlg = new SaveFileDialog
            {
                Title = "保存生长动画 MP4",
                Filter = "MP4 视频|*.mp4",
                DefaultExt = "mp4",
                FileName = "spike_growth.mp4",
                AddExtension = true,
                OverwritePrompt = true
            };
            return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.FileName : null;
        }

        /// <summary>
        /// Snapshot of one spike's size and 3-D extrusion, taken before animating. It is both the
        /// base that each frame scales from and the target that restore writes back.
        /// PreferPlanarScale picks between resizing the shape's width and height and changing its
        /// extrusion depth.
        /// </summary>
        private struct SpikeLengthPose
        {
            internal float Depth;
            internal float BevelTop;
            internal float BevelBottom;
            internal float Z;
            internal float AnchorBottomZ;
            internal float Width;
            internal float Height;
            internal bool PreferPlanarScale;
        }

        /// <summary>
        /// Width and height, and the 3-D values, are read in separate try blocks, so a failed read
        /// leaves those fields at zero while the rest are still filled. Depth and bevels are
        /// floored at 0.
        /// </summary>
        private static SpikeLengthPose CaptureLengthPose(Shape spike, Shape hub = null)
        {
            var pose = new SpikeLengthPose();
            try
            {
                pose.Width = spike.Width;
                pose.Height = spike.Height;
            }
            catch
            {
            }

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(spike);
                dynamic td = spike.ThreeD;
                pose.Depth = Math.Max(0f, (float)td.Depth);
                pose.BevelTop = Math.Max(0f, (float)td.BevelTopDepth);
                pose.BevelBottom = Math.Max(0f, (float)td.BevelBottomDepth);
                pose.Z = (float)td.Z;
            }
            catch
            {
            }

            // 细圆柱/刺突多为二维短杆：Depth 很小，不能用 ThreeD.Depth 当长度
            pose.AnchorBottomZ = pose.Z;
            // The bottom Z replaces the plain Z only when it can be read and exceeds 0.01.
            if (SpikeMeshOrbitSync.TryReadSpikeBottomZ(spike, out float anchorBottom)
                && anchorBottom > 0.01f)
            {
                pose.AnchorBottomZ = anchorBottom;
            }
            // Example: a spike 4 by 60 with depth 0 is scaled in its plane, while one with depth
            // 30 is scaled through its extrusion depth.
            pose.PreferPlanarScale = pose.Depth < 0.5f && pose.Width > 0.5f && pose.Height > 0.5f;
            return pose;
        }

        /// <summary>
        /// Planar spikes are restored by applying factor 1, which resizes them to the saved width
        /// and height around their current centre. Others get the saved depth (at least 0.01) and
        /// bevels back, are clamped, and are relocked to the hub. All errors are swallowed.
        /// </summary>
        private static void RestoreSpikeLengthPose(Shape spike, SpikeLengthPose pose, Shape hub, Slide slide)
        {
            if (spike == null)
                return;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(spike);
                if (pose.PreferPlanarScale)
                {
                    ApplyLengthFactor(spike, pose, 1f, hub, slide);
                    return;
                }

                dynamic td = spike.ThreeD;
                td.Depth = Math.Max(0.01f, pose.Depth);
                try
                {
                    td.BevelTopDepth = pose.BevelTop;
                    td.BevelBottomDepth = pose.BevelBottom;
                }
                catch
                {
                }

                ShapeThreeDFormatHelper.TryClampThreeDBevelAndZ(spike);
                SpikeMeshOrbitSync.TryRelockSpike(spike, slide, hub, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A factor of 0.01 or less returns without any change. Because the start factor is clamped
        /// to 0.01, a start percent of 1 or below leaves the first frame at the spike's current
        /// size.
        /// </summary>
        private static void ApplyLengthFactor(Shape spike, SpikeLengthPose pose, float factor, Shape hub, Slide slide)
        {
            if (spike == null || factor <= 0.01f)
                return;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(spike);
                if (pose.PreferPlanarScale)
                {
                    // Sizes are floored at 0.5. Example: a 4 by 60 spike at factor 0.5 becomes 2
                    // by 30.
                    float newW = Math.Max(0.5f, pose.Width * factor);
                    float newH = Math.Max(0.5f, pose.Height * factor);
                    float center;
                    float middle;
                    if (hub != null)
                    {
                        // The resized spike stays centred on its own centre, so each planar
                        // spike grows in place around the hub.
                        center = spike.Left + spike.Width * 0.5f;
                        middle = spike.Top + spike.Height * 0.5f;
                    }
                    else
                    {
                        center = spike.Left + spike.Width * 0.5f;
                        middle = spike.Top + spike.Height * 0.5f;
                    }

                    // The centre is read before the resize and the shape is shifted after it, so
                    // the centre point stays fixed.
                    spike.Width = newW;
                    spike.Height = newH;
                    spike.Left = center - newW * 0.5f;
                    spike.Top = middle - newH * 0.5f;
                    return;
                }

                // Depth is the saved depth times the factor, floored at 0.01.
                float depth = Math.Max(0.01f, pose.Depth * factor);
                dynamic td = spike.ThreeD;
                td.Depth = depth;

                try
                {
                    // The bevels are written back from the snapshot after each depth change, and
                    // the clamp helper then runs on the result.
                    td.BevelTopDepth = pose.BevelTop;
                    td.BevelBottomDepth = pose.BevelBottom;
                }
                catch
                {
                    // 部分形状不支持独立斜面深度
                }

                ShapeThreeDFormatHelper.TryClampThreeDBevelAndZ(spike);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exports the current slide as a frame if needed, then duplicates the slide and moves the
        /// window to the copy, ready for the next frame. Without CreateSlides every frame is drawn
        /// in turn on the same slide.
        /// </summary>
        private static void ExportAndMaybeDuplicate(
            Application app,
            SphereSpikeGrowthExportOptions options,
            Slide slide,
            bool needRaster,
            string frameDir,
            int frame,
            int frameCount,
            List<string> framePaths,
            ref int createdSlideCount,
            DocumentWindow window)
        {
            // The transition is set before duplication, so each copy starts from the same timing.
            if (options.ApplyAutoAdvance && options.CreateSlides)
                TryApplyAutoAdvance(slide, options.AdvanceSeconds);

            if (needRaster)
            {
                TryEnsureViewReadyForExport(app);
                // File names are 1-based and zero-padded to three digits, so frame 0 is written as
                // spike_001.png.
                string path = Path.Combine(frameDir, string.Format(
                    CultureInfo.InvariantCulture,
                    "spike_{0:D3}.png",
                    frame + 1));
                ImageMiscService.ExportSlideToPath(slide, path, BuildExportOptions(options));
                framePaths.Add(path);
            }

            // No copy is made after the last frame, so the frame count equals the number of slides
            // used.
            if (frame >= frameCount - 1 || !options.CreateSlides)
                return;

            // Duplicate returns a one-based slide range whose first item is the new copy. Moving
            // to it makes the next iteration's current slide the copy.
            var duplicate = slide.Duplicate()[1];
            if (duplicate == null)
                throw new InvalidOperationException("复制幻灯片失败。");
            window.View.GotoSlide(duplicate.SlideIndex);
            createdSlideCount++;
        }

        /// <summary>
        /// Checks the GIF and MP4 paths before any slide work starts. It then chooses where frames
        /// go: the user's folder when a PNG sequence is kept, otherwise a new GUID-named temporary
        /// folder that is flagged for deletion. The same frames feed the GIF and MP4 writers.
        /// </summary>
        private static void PrepareRaster(
            SphereSpikeGrowthExportOptions options,
            string pngFolder,
            string gifPath,
            string mp4Path,
            out bool needRaster,
            out bool keepPng,
            out string frameDir,
            out bool ownTempDir)
        {
            needRaster = options.ExportPngSequence || options.ExportGif || options.ExportMp4;
            keepPng = options.ExportPngSequence;
            frameDir = null;
            ownTempDir = false;
            if (options.ExportGif && string.IsNullOrWhiteSpace(gifPath))
                throw new InvalidOperationException("请指定 GIF 保存路径。");
            if (options.ExportMp4 && string.IsNullOrWhiteSpace(mp4Path))
                throw new InvalidOperationException("请指定 MP4 保存路径。");
            if (!needRaster)
                return;

            if (keepPng)
            {
                if (string.IsNullOrWhiteSpace(pngFolder))
                    throw new InvalidOperationException("请选择 PNG 导出文件夹。");
                frameDir = pngFolder;
                Directory.CreateDirectory(frameDir);
                return;
            }

            frameDir = Path.Combine(Path.GetTempPath(), "EVNERIA_spike_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(frameDir);
            ownTempDir = true;
        }

        private static SlideCompositeExportOptions BuildExportOptions(SphereSpikeGrowthExportOptions options)
        {
            // DPI is clamped to 48..600.
            return new SlideCompositeExportOptions
            {
                Dpi = Math.Max(48, Math.Min(600, options.PngDpi)),
                Format = SlideCompositeExportFormat.Png,
                // 仅导出序列帧时可保留透明；GIF / MP4 使用不透明底色
                PngTransparentBackground = options.PngTransparentBackground
                    && options.ExportPngSequence
                    && !options.ExportGif
                    && !options.ExportMp4
            };
        }

        private static void FinishMedia(
            SphereSpikeGrowthExportOptions options,
            List<string> framePaths,
            string gifPath,
            string mp4Path)
        {
            // The value passed to the composer is the slide advance time in seconds, floored at
            // 0.03, the same source used for the slide transition. No frames exist when no raster
            // output was selected, and then neither writer is called.
            float fps = Math.Max(0.03f, options.AdvanceSeconds);
            if (options.ExportGif)
                FrameSequenceComposer.WriteGif(framePaths, gifPath, fps);
            if (options.ExportMp4)
                FrameSequenceComposer.WriteMp4(framePaths, mp4Path, fps);
        }

        private static SphereSpikeGrowthExportResult BuildResult(
            int frameCount,
            int spikeCount,
            SphereSpikeGrowthExportOptions options,
            int createdSlideCount,
            bool keepPng,
            string frameDir,
            string gifPath,
            string mp4Path)
        {
            // SlideCount is 0 when no slides were made. PngFolder is null when the frames went to
            // a temporary folder, because that folder is deleted afterwards.
            return new SphereSpikeGrowthExportResult
            {
                FrameCount = frameCount,
                SpikeCount = spikeCount,
                SlideCount = options.CreateSlides ? createdSlideCount : 0,
                PngFolder = keepPng ? frameDir : null,
                GifPath = options.ExportGif ? gifPath : null,
                Mp4Path = options.ExportMp4 ? mp4Path : null
            };
        }

        /// <summary>
        /// Deletes only a folder this run created. Delete errors are swallowed, so a failed delete
        /// does not replace the result or an exception already in flight.
        /// </summary>
        private static void CleanupTemp(bool ownTempDir, string frameDir)
        {
            if (!ownTempDir || string.IsNullOrEmpty(frameDir) || !Directory.Exists(frameDir))
                return;
            try
            {
                Directory.Delete(frameDir, recursive: true);
            }
            catch
            {
            }
        }

        private static void GotoSlideSafe(DocumentWindow window, int index)
        {
            try
            {
                window.View.GotoSlide(index);
            }
            catch
            {
            }
        }

        /// <summary>
        /// With slides created, the original first slide is restored, because the frames live on
        /// its copies; otherwise the one working slide is restored. Spikes without a saved flag are
        /// shown, and the hub is shown.
        /// </summary>
        private static void RestoreAppear(
            DocumentWindow window,
            Slide slide0,
            int firstSlideIndex,
            bool createSlides,
            string hubName,
            List<string> spikeNames,
            bool[] originalVisibility)
        {
            try
            {
                var restoreSlide = createSlides ? slide0 : (Slide)window.View.Slide;
                if (createSlides)
                    window.View.GotoSlide(firstSlideIndex);

                var spikes = ResolveSpikesByName(restoreSlide, spikeNames);
                for (int i = 0; i < spikes.Count; i++)
                {
                    bool wasVisible = i >= originalVisibility.Length || originalVisibility[i];
                    ShapeVisibilityService.TryApplyVisible(spikes[i], wasVisible);
                }

                var hub = ResolveByName(restoreSlide, hubName);
                if (hub != null)
                    ShapeVisibilityService.TryApplyVisible(hub, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Spikes past the saved poses are restored from a pose read from their current state, read
        /// without the hub.
        /// </summary>
        private static void RestoreElongate(
            DocumentWindow window,
            Slide slide0,
            int firstSlideIndex,
            bool createSlides,
            string hubName,
            List<string> spikeNames,
            SpikeLengthPose[] basePoses)
        {
            try
            {
                var restoreSlide = createSlides ? slide0 : (Slide)window.View.Slide;
                if (createSlides)
                    window.View.GotoSlide(firstSlideIndex);

                var hub = ResolveByName(restoreSlide, hubName);
                var spikes = ResolveSpikesByName(restoreSlide, spikeNames);
                for (int i = 0; i < spikes.Count; i++)
                {
                    var pose = i < basePoses.Length ? basePoses[i] : CaptureLengthPose(spikes[i]);
                    RestoreSpikeLengthPose(spikes[i], pose, hub, restoreSlide);
                    ShapeVisibilityService.TryApplyVisible(spikes[i], true);
                }

                if (hub != null)
                    ShapeVisibilityService.TryApplyVisible(hub, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saved snapshots are written back by index; spikes past the end of the snapshots are
        /// simply made visible.
        /// </summary>
        private static void RestoreRadialFade(
            DocumentWindow window,
            Slide slide0,
            int firstSlideIndex,
            bool createSlides,
            string hubName,
            List<string> spikeNames,
            SpikeRadialRevealHelper.SpikePoseSnap[] basePoses)
        {
            try
            {
                var restoreSlide = createSlides ? slide0 : (Slide)window.View.Slide;
                if (createSlides)
                    window.View.GotoSlide(firstSlideIndex);

                var hub = ResolveByName(restoreSlide, hubName);
                var spikes = ResolveSpikesByName(restoreSlide, spikeNames);
                for (int i = 0; i < spikes.Count; i++)
                {
                    if (i < basePoses.Length)
                        SpikeRadialRevealHelper.Restore(spikes[i], basePoses[i]);
                    else
                        ShapeVisibilityService.TryApplyVisible(spikes[i], true);
                }

                if (hub != null)
                    ShapeVisibilityService.TryApplyVisible(hub, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A name that cannot be read becomes an empty string, which later resolves to nothing and
        /// is dropped.
        /// </summary>
        private static List<string> CaptureNames(IList<Shape> spikes)
        {
            var names = new List<string>(spikes.Count);
            foreach (var spike in spikes)
                names.Add(SafeName(spike));
            return names;
        }

        private static bool[] CaptureVisibility(IList<Shape> spikes)
        {
            var visibility = new bool[spikes.Count];
            for (int i = 0; i < spikes.Count; i++)
                visibility[i] = IsVisible(spikes[i]);
            return visibility;
        }

        private static void ApplySpikeVisibility(IList<Shape> spikes, int visibleCount)
        {
            for (int i = 0; i < spikes.Count; i++)
                ShapeVisibilityService.TryApplyVisible(spikes[i], i < visibleCount);
        }

        /// <summary>
        /// If Visible cannot be read, the shape counts as visible, so restoring does not hide it.
        /// </summary>
        private static bool IsVisible(Shape shape)
        {
            try
            {
                return (int)shape.Visible == MsoTrue;
            }
            catch
            {
                return true;
            }
        }

        private static string SafeName(Shape shape)
        {
            try
            {
                return shape?.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An empty name or a null slide gives null without a lookup, and a lookup that throws also
        /// gives null.
        /// </summary>
        private static Shape ResolveByName(Slide slide, string name)
        {
            if (slide == null || string.IsNullOrEmpty(name))
                return null;
            try
            {
                return slide.Shapes[name];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the order of the names and skips those that do not resolve.
        /// </summary>
        private static List<Shape> ResolveSpikesByName(Slide slide, IList<string> names)
        {
            var list = new List<Shape>();
            if (slide == null || names == null)
                return list;
            foreach (var name in names)
            {
                var shape = ResolveByName(slide, name);
                if (shape != null)
                    list.Add(shape);
            }

            return list;
        }

        /// <summary>
        /// Turns screen updating on through late binding, then processes pending window messages
        /// before each frame is exported. Each step is tried on its own.
        /// </summary>
        private static void TryEnsureViewReadyForExport(Application app)
        {
            try
            {
                ((dynamic)app).ScreenUpdating = true;
            }
            catch
            {
            }

            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the slide to advance on time rather than on click, with the time clamped to 0.03..5
        /// seconds. Example: 8 becomes 5.
        /// </summary>
        private static void TryApplyAutoAdvance(Slide slide, float seconds)
        {
            if (slide == null)
                return;
            try
            {
                dynamic trans = slide.SlideShowTransition;
                trans.AdvanceOnTime = MsoTrue;
                trans.AdvanceOnClick = MsoFalse;
                trans.AdvanceTime = Math.Max(0.03f, Math.Min(5f, seconds));
            }
            catch
            {
                // 部分模板不支持放映切换；导出侧仍按固定帧率
            }
        }
    }
}
