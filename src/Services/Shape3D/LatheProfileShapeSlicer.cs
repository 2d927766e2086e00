/*
 * Measures the inner and outer radius of a turned part's cross-section at one horizontal slice by
 * running PowerPoint's Merge Intersect on a duplicate of the profile shape and a thin temporary
 * rectangle, then reading the horizontal bounds of the resulting fragment.
 * TryMeasureBandRadiiFromShapeIntersect tries several band centres and heights. For each one,
 * TryMeasureBandRadiiAtCenter duplicates and prepares the profile, and
 * TryMeasureBandMergeWithRetries places the band. TryMergeIntersect then tries direct MergeShapes,
 * freeform conversion, ribbon commands and finally a slide scan for new shapes. The fragment is
 * turned into radii by TryReadRadiiFromIntersectFragment and ComputeRadiiFromBounds. Static state
 * shared by all calls is the band height, the batch-scope depth that shortens the waits, and the
 * debug UI hooks.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 车削截面测厚：每个平面层水平带（默认 0.2mm，见 LatheRevolveMeasureOptions）与剖面布尔求交。
    /// 优先仅合并副本上的一个小矩形带；失败时合并「副本 + 整高校准带」再取 ∩Dup 碎片。
    /// 仅副本与临时带 IsIntersect，返回碎片的 Left/Width，由 ComputeRadiiFromBounds 得内外半径。
    /// </summary>
    internal static class LatheProfileShapeSlicer
    {
        /// <summary>
        /// AutoShapeType value for the band rectangle; it is passed to AddShape and compared
        /// against AutoShapeType in LooksLikeBandRectangle.
        /// </summary>
        private const int MsoAutoShapeRectangle = 1;
        /// <summary>
        /// Shape.Type value for groups; merge results and fragments of this type are read through
        /// their GroupItems.
        /// </summary>
        private const int MsoShapeGroup = 6;
        /// <summary>
        /// Merge command passed to MergeShapes; intersect is the only operation this class
        /// requests.
        /// </summary>
        private const int MsoMergeIntersect = 3;
        /// <summary>
        /// Shape.Type values: only auto shapes are converted to freeform before the second merge
        /// try, and a freeform counts as already converted.
        /// </summary>
        private const int MsoAutoShapeType = 1;
        private const int MsoFreeformType = 5;
        private const int PpSelectionShapes = 2;
        /// <summary>
        /// Tri-state true, used to show fill and outline and as the argument of the second Select
        /// call when selecting shapes one by one.
        /// </summary>
        private const int MsoTriStateTrue = -1;

        /// <summary>
        /// Points per centimetre (72 / 2.54); CmPerPoint is its reciprocal. Example: the default
        /// 0.02 cm band is 0.02 × 28.346457 ≈ 0.567 pt.
        /// </summary>
        internal const float PointsPerCm = 28.346457f;
        internal const float CmPerPoint = 0.035277776f;
        /// <summary>默认水平带高度（cm），与截面逐次合并切片粒度一致。</summary>
        internal const float DefaultMeasureBandHeightCm = 0.02f;

        /// <summary>图层水平带高度下限（cm）。</summary>
        internal const float MinMeasureBandHeightCm = 0.005f;

        /// <summary>图层水平带高度上限（cm）。</summary>
        internal const float MaxMeasureBandHeightCm = 0.5f;

        private const float MergeApiMinBandHeightPt = 1f;

        /// <summary>合并前调用（调试界面可用于显示过程）；非空时按调试节奏等待。</summary>
        internal static Action MergeUiPrepare;

        /// <summary>合并结束后调用。</summary>
        internal static Action MergeUiRestore;

        /// <summary>
        /// Count of open LatheBatchMeasureScope instances. Above zero, the waits use the batch
        /// timings and most merge helpers skip activating the window on each call.
        /// </summary>
        private static int _batchMeasureDepth;

        /// <summary>
        /// Once written, holds only values that went through SanitizeMeasureBandHeightCm; before
        /// any write it is the 0.02 cm default.
        /// </summary>
        private static float _measureBandHeightCm = DefaultMeasureBandHeightCm;

        /// <summary>
        /// Fractions of the slice height at which the band centre is probed, in order: the middle
        /// first, then pairs moving outward. Example: for a slice from y0 = 100 to y1 = 110 pt the
        /// centres are 105, 103.5, 106.5, 102.2, 107.8, 101.2 and 108.8.
        /// </summary>
        private static readonly float[] BandCenterProbeFractions = { 0.5f, 0.35f, 0.65f, 0.22f, 0.78f, 0.12f, 0.88f };

        /// <summary>当前车削测厚图层带高度（cm）；由调用方从 <see cref="LatheRevolveMeasureOptionsStore"/> 同步。</summary>
        internal static float MeasureBandHeightCm => _measureBandHeightCm;

        /// <summary>将配置中的带高度写入测量器（截面道具 Merge 入口会调用）。</summary>
        internal static void ApplyMeasureOptionsFromStore()
        {
            // The stored value passes through sanitization here, so an out-of-range or invalid
            // setting cannot reach the band size.
            ApplyMeasureBandHeightCm(LatheRevolveMeasureOptionsStore.LoadOrDefault().MeasureBandHeightCm);
        }
        /// <summary>
        /// Band height in points; the default 0.02 cm gives about 0.567 pt, and each measurement
        /// builds its thinnest band from this value.
        /// </summary>
        internal static float MeasureBandHeightPt => _measureBandHeightCm * PointsPerCm;
        /// <summary>
        /// The label embeds the current band height formatted with up to three decimals, so it
        /// changes whenever the band height changes.
        /// </summary>
        internal static string MeasurePipelineVersion => "矩形-" + FormatMeasureBandHeightCm(_measureBandHeightCm) + "cm";

        /// <summary>批量测厚期间关闭屏幕刷新并缩短等待；Dispose 时恢复。</summary>
        internal static IDisposable BeginBatchMeasure(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // The returned scope must be disposed to restore ScreenUpdating and lower the batch
            // depth; nested scopes stack through the depth counter.
            return new LatheBatchMeasureScope(app);
        }

        /// <summary>
        /// Batch mode is on whenever at least one scope is open.
        /// </summary>
        private static bool IsBatchMeasureActive => _batchMeasureDepth > 0;

        /// <summary>
        /// Debug timing is active whenever a MergeUiPrepare handler is attached.
        /// </summary>
        private static bool IsDebugMergeUi => MergeUiPrepare != null;

        /// <summary>
        /// Picks one of three delays and blocks the calling thread. Debug mode takes precedence
        /// over batch mode, batch over normal, and forceNormalTiming overrides both. Example:
        /// MergeThreadSleep(60, 20, 25) sleeps 60 ms with a debug hook, 20 ms inside a batch scope
        /// and 25 ms otherwise. A delay of zero skips the sleep.
        /// </summary>
        private static void MergeThreadSleep(int debugMs, int batchMs, int normalMs, bool forceNormalTiming = false)
        {
            var ms = forceNormalTiming
                ? normalMs
                : IsDebugMergeUi ? debugMs : IsBatchMeasureActive ? batchMs : normalMs;
            if (ms > 0)
            {
                System.Threading.Thread.Sleep(ms);
            }
        }

        internal static float ApplyMeasureBandHeightCm(float cm)
        {
            // Returns the value actually stored, so callers see the clamped height rather than
            // what they passed in.
            _measureBandHeightCm = SanitizeMeasureBandHeightCm(cm);
            return _measureBandHeightCm;
        }

        internal static float SanitizeMeasureBandHeightCm(float cm)
        {
            // NaN, infinity, zero and negative values fall back to the 0.02 cm default. Anything
            // else is clamped to 0.005–0.5 cm, so 1.0 becomes 0.5 and 0.001 becomes 0.005.
            if (float.IsNaN(cm) || float.IsInfinity(cm) || cm <= 0f)
            {
                return DefaultMeasureBandHeightCm;
            }

            return Math.Max(MinMeasureBandHeightCm, Math.Min(MaxMeasureBandHeightCm, cm));
        }

        private static string FormatMeasureBandHeightCm(float cm)
        {
            // Up to three decimals with no trailing zeros: 0.02 gives "0.02", 0.125 gives "0.125"
            // and 0.1234 gives "0.123".
            return cm.ToString("0.###");
        }

        internal static float PointsToCm(float points)
        {
            return points * CmPerPoint;
        }

        internal static float CmToPoints(float cm)
        {
            return cm * PointsPerCm;
        }

        /// <summary>
        /// 对副本截面与带高切片做求交，成功时 innerRadius / outerRadius 为 cm。
        /// 优先使用仅副本上的一个小矩形带运行 IsIntersect；失败时再合并「副本+整高校准带」（仍仅对副本操作）。
        /// </summary>
        internal static bool TryMeasureBandRadiiFromShapeIntersect(
            Slide slide,
            Shape profileSource,
            float axisX,
            float y0,
            float y1,
            out float innerRadius,
            out float outerRadius,
            bool keepDebugArtifacts = false,
            bool relaxedMergeTiming = false)
        {
            // Convenience overload: it discards the measure kind and fragment span and passes no
            // artifact sink.
            string kind;
            float l, w;
            return TryMeasureBandRadiiFromShapeIntersect(
                slide,
                profileSource,
                axisX,
                y0,
                y1,
                out innerRadius,
                out outerRadius,
                out kind,
                keepDebugArtifacts,
                out l,
                out w,
                relaxedMergeTiming,
                null);
        }

        /// <summary>
        /// 对副本截面与带高切片做求交，并回报 Merge 碎片的横向跨度与测量方式。
        /// </summary>
        internal static bool TryMeasureBandRadiiFromShapeIntersect(
            Slide slide,
            Shape profileSource,
            float axisX,
            float y0,
            float y1,
            out float innerRadius,
            out float outerRadius,
            out string measureKind,
            bool keepDebugArtifacts,
            out float fragmentLeftPt,
            out float fragmentWidthPt,
            bool relaxedMergeTiming = false,
            ICollection<Shape> debugArtifactSink = null)
        {
            // All outputs are zeroed first, so every false return leaves them at zero.
            measureKind = null;
            innerRadius = 0f;
            outerRadius = 0f;
            fragmentLeftPt = 0f;
            fragmentWidthPt = 0f;
            // The slice must be more than 0.01 pt tall; a missing slide or profile also fails
            // straight away.
            if (slide == null || profileSource == null || y1 <= y0 + 0.01f)
            {
                return false;
            }

            var profileL = profileSource.Left;
            var profileR = profileSource.Left + profileSource.Width;
            // The clip band runs from whichever is further left, the axis or the profile's left
            // edge, to whichever is further right, padded by 0.05 cm on each side and at least
            // 0.15 cm wide. Example: axisX 100, profile Left 120 and Width 80 give left ≈ 98.58,
            // right ≈ 201.42 and width ≈ 102.83 pt, covering both the axis and the whole profile.
            var bandClipLeft = Math.Min(axisX, profileL) - CmToPoints(0.05f);
            var bandClipRight = Math.Max(axisX, profileR) + CmToPoints(0.05f);
            var bandClipWidth = Math.Max(CmToPoints(0.15f), bandClipRight - bandClipLeft);
            // This is the profile's left edge, not the band's; it travels as profileLeftPt for the
            // material-side and flat-edge checks.
            var bandClipLeftPos = profileSource.Left;
            var profileWidthPt = profileSource.Width;
            var sliceH = y1 - y0;

            float cy;
            // Each probe uses the thinnest band, MeasureBandHeightPt, centred at one of the
            // fractions; the first probe that yields radii wins and stops the loop.
            for (var fi = 0; fi < BandCenterProbeFractions.Length; fi++)
            {
                cy = y0 + sliceH * BandCenterProbeFractions[fi];
                if (TryMeasureBandRadiiAtCenter(
                    slide,
                    profileSource,
                    axisX,
                    y0,
                    y1,
                    cy,
                    MeasureBandHeightPt,
                    bandClipLeft,
                    bandClipWidth,
                    bandClipLeftPos,
                    profileWidthPt,
                    keepDebugArtifacts,
                    relaxedMergeTiming,
                    debugArtifactSink,
                    out innerRadius,
                    out outerRadius,
                    out fragmentLeftPt,
                    out fragmentWidthPt))
                {
                    // Only the fraction 0.5 lies within 0.02 of the middle, so only the first
                    // probe reports the plain kind and later ones report the off-centre kind.
                    measureKind = Math.Abs(BandCenterProbeFractions[fi] - 0.5f) < 0.02f
                        ? "矩形∩截面"
                        : "矩形∩截面(补探)";
                    return true;
                }
            }

            // Taller band: eight band heights, but never more than the slice and never less than
            // one band. Example: band 0.567 pt and slice 10 pt give 4.535 pt; a 2 pt slice gives 2
            // pt. It is tried only when it exceeds the thin band by more than 0.01 pt.
            var minH = MeasureBandHeightPt;
            var tallH = Math.Max(minH, Math.Min(sliceH, minH * 8f));
            if (tallH > minH + 0.01f && TryMeasureBandRadiiAtCenter(
                slide,
                profileSource,
                axisX,
                y0,
                y1,
                y0 + sliceH * 0.5f,
                tallH,
                bandClipLeft,
                bandClipWidth,
                bandClipLeftPos,
                profileWidthPt,
                keepDebugArtifacts,
                relaxedMergeTiming,
                debugArtifactSink,
                out innerRadius,
                out outerRadius,
                out fragmentLeftPt,
                out fragmentWidthPt))
            {
                measureKind = "矩形∩截面(加高)";
                return true;
            }

            // Last fallback: a band as tall as the whole slice, centred on it, tried only when the
            // slice is taller than the thin band.
            if (sliceH > minH + 0.01f && TryMeasureBandRadiiAtCenter(
                slide,
                profileSource,
                axisX,
                y0,
                y1,
                y0 + sliceH * 0.5f,
                sliceH,
                bandClipLeft,
                bandClipWidth,
                bandClipLeftPos,
                profileWidthPt,
                keepDebugArtifacts,
                relaxedMergeTiming,
                debugArtifactSink,
                out innerRadius,
                out outerRadius,
                out fragmentLeftPt,
                out fragmentWidthPt))
            {
                measureKind = "矩形∩截面(全带)";
                return true;
            }

            // Every probe and height failed; the outputs are still zero from the start of the
            // method.
            measureKind = "Merge失败";
            return false;
        }

        /// <summary>
        /// Runs one measurement at a given band centre and height. It owns three temporary shapes
        /// (the profile copy, the band and the fragment) and its finally block decides which of
        /// them are deleted.
        /// </summary>
        private static bool TryMeasureBandRadiiAtCenter(
            Slide slide,
            Shape profileSource,
            float axisX,
            float sliceY0,
            float sliceY1,
            float centerY,
            float bandHeight,
            float clipLeft,
            float clipWidth,
            float profileLeftPt,
            float profileWidthPt,
            bool keepDebugArtifacts,
            bool relaxedMergeTiming,
            ICollection<Shape> debugArtifactSink,
            out float innerRadius,
            out float outerRadius,
            out float fragmentLeftPt,
            out float fragmentWidthPt)
        {
            innerRadius = 0f;
            outerRadius = 0f;
            fragmentLeftPt = 0f;
            fragmentWidthPt = 0f;
            Microsoft.Office.Interop.PowerPoint.Shape profileCopy = null;
            Microsoft.Office.Interop.PowerPoint.Shape bandRect = null;
            Microsoft.Office.Interop.PowerPoint.Shape fragment = null;
            var profileDupAlive = false;
            // First estimate of the band top; it is read again from the band after the merge
            // because retries may have rebuilt the band at another height.
            var bandTop = centerY - bandHeight * 0.5f;

            try
            {
                // SyncShapePlacement then copies position, size and rotation from the source, so
                // the copy lies exactly over the source wherever the duplicate was put.
                profileCopy = Shape3DArrayPlacement.DuplicateShape(profileSource);
                if (profileCopy == null)
                {
                    return false;
                }

                SyncShapePlacement(profileSource, profileCopy);
                TryPrepareProfileCopyForMerge(profileCopy);

                // The copy and the band are passed by ref because retries may replace either one;
                // the finally block must delete the latest instances.
                fragment = TryMeasureBandMergeWithRetries(
                    slide,
                    profileSource,
                    ref profileCopy,
                    ref bandRect,
                    clipLeft,
                    bandTop,
                    clipWidth,
                    bandHeight,
                    centerY,
                    keepDebugArtifacts,
                    relaxedMergeTiming);
                if (fragment == null)
                {
                    return false;
                }

                // Set only once a fragment exists. In debug mode, shapes from an attempt that
                // failed before this point are not deleted by the finally block.
                profileDupAlive = true;
                bandTop = ReadShapeTop(bandRect, bandTop);
                // The band height is never taken below the thin band height, even if the shape
                // reports a smaller value.
                bandHeight = Math.Max(MeasureBandHeightPt, ReadShapeHeight(bandRect, bandHeight));
                var bandBottom = bandTop + bandHeight;
                // The window used for the overlap tests is the overlap of the slice and the band.
                // Example: slice 100–110 and band 104.7–105.3 give 104.7–105.3. If they overlap by
                // 0.01 pt or less, the band's own extent is used instead.
                var measureSliceY0 = Math.Max(sliceY0, bandTop);
                var measureSliceY1 = Math.Min(sliceY1, bandBottom);
                if (measureSliceY1 <= measureSliceY0 + 0.01f)
                {
                    measureSliceY0 = bandTop;
                    measureSliceY1 = bandBottom;
                }

                // The material side is judged from the untouched source profile, not from the
                // merged copy.
                var materialOnPositive = LatheSectionGeometry.IsProfileMaterialOnPositiveX(profileSource, axisX);
                return TryReadRadiiFromIntersectFragment(
                    fragment,
                    axisX,
                    profileLeftPt,
                    profileWidthPt,
                    measureSliceY0,
                    measureSliceY1,
                    bandHeight,
                    clipWidth,
                    materialOnPositive,
                    out innerRadius,
                    out outerRadius,
                    out fragmentLeftPt,
                    out fragmentWidthPt);
            }
            catch
            {
                // Any COM failure during duplication, merge or reading counts as a failed probe;
                // the finally block still runs.
                return false;
            }
            finally
            {
                // Normal mode deletes all three temporary shapes. In debug mode with a fragment,
                // only the copy is deleted, and the band and fragment go to the sink, which then
                // holds them; without a sink they remain on the slide.
                if (!keepDebugArtifacts)
                {
                    ShapeThreeDFormatHelper.TryDeleteShape(fragment);
                    ShapeThreeDFormatHelper.TryDeleteShape(bandRect);
                    ShapeThreeDFormatHelper.TryDeleteShape(profileCopy);
                }
                else if (profileDupAlive)
                {
                    ShapeThreeDFormatHelper.TryDeleteShape(profileCopy);
                    if (debugArtifactSink != null)
                    {
                        if (bandRect != null)
                        {
                            debugArtifactSink.Add(bandRect);
                        }

                        if (fragment != null)
                        {
                            debugArtifactSink.Add(fragment);
                        }
                    }
                }
            }
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape TryMeasureBandMergeWithRetries(
            Slide slide,
            Shape profileSource,
            ref Shape profileCopy,
            ref Shape bandRect,
            float clipLeft,
            float clipTop,
            float clipWidth,
            float bandHeight,
            float centerY,
            bool keepDebugArtifacts,
            bool relaxedMergeTiming = false)
        {
            // Heights to try: the requested one, plus the larger of 1 pt and the thin band height
            // if that exceeds it. Example: a 0.567 pt band gives {0.567, 1.0}; a 4.5 pt band gives
            // only {4.5}.
            var heights = new List<float>(2) { bandHeight };
            var minH = Math.Max(1f, MeasureBandHeightPt);
            if (minH > bandHeight + 0.01f)
            {
                heights.Add(minH);
            }

            Microsoft.Office.Interop.PowerPoint.Shape intersect = null;
            for (var attempt = 0; attempt < heights.Count; attempt++)
            {
                var attemptHeight = heights[attempt];
                // Each attempt is recentred on centerY, so a taller retry grows equally above and
                // below.
                var attemptTop = centerY - attemptHeight * 0.5f;

                // The previous band is deleted before a new one is made, so at most one band from
                // this loop exists at a time.
                if (bandRect != null)
                {
                    ShapeThreeDFormatHelper.TryDeleteShape(bandRect);
                    bandRect = null;
                }

                // 默认本图层可见：SHIFT 多选时是否隐藏留给用户键盘操作；勿在此改 profileCopy/bandRect.Visible。
                if (profileCopy == null || !ShapeStillOnSlide(profileCopy))
                {
                    // A merge that partly ran can consume the copy; a reference whose Id can no
                    // longer be read is replaced by a freshly placed and prepared duplicate.
                    profileCopy = Shape3DArrayPlacement.DuplicateShape(profileSource);
                    if (profileCopy == null)
                    {
                        return null;
                    }

                    SyncShapePlacement(profileSource, profileCopy);
                    TryPrepareProfileCopyForMerge(profileCopy);
                }

                // The band spans the full clip width computed by the caller, at this attempt's top
                // and height.
                bandRect = (Microsoft.Office.Interop.PowerPoint.Shape)((dynamic)slide).Shapes.AddShape(
                    MsoAutoShapeRectangle,
                    clipLeft,
                    attemptTop,
                    clipWidth,
                    attemptHeight);
                TryPrepareBandRectForIntersect(bandRect, keepDebugArtifacts);
                intersect = TryMergeIntersect(slide, profileCopy, bandRect, relaxedMergeTiming);
                if (intersect != null)
                {
                    return intersect;
                }

                // In batch or relaxed mode the same pair gets one more merge after a pause: 35 ms
                // when relaxed, otherwise 0 ms with a debug hook or 22 ms in batch.
                if (IsBatchMeasureActive || relaxedMergeTiming)
                {
                    MergeThreadSleep(0, 22, 35, relaxedMergeTiming);
                    intersect = TryMergeIntersect(slide, profileCopy, bandRect, relaxedMergeTiming);
                    if (intersect != null)
                    {
                        return intersect;
                    }
                }
            }

            // Null after all heights failed; the ref parameters still hold the last copy and band
            // for the caller to clean up.
            return null;
        }

        /// <summary>
        /// Returns the fallback for a null shape or when the COM read throws; the Height and Width
        /// readers below follow the same rule.
        /// </summary>
        private static float ReadShapeTop(Shape shape, float fallback)
        {
            try
            {
                return shape != null ? shape.Top : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static float ReadShapeHeight(Shape shape, float fallback)
        {
            try
            {
                return shape != null ? shape.Height : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Tries, in order: direct MergeShapes, the same after converting an auto shape copy to
        /// freeform, two ribbon commands, and a final scan of the slide for new shapes. The first
        /// non-null fragment is returned.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape TryMergeIntersect(
            Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape profileCopy,
            Microsoft.Office.Interop.PowerPoint.Shape bandRect,
            bool relaxedMergeTiming = false)
        {
            if (slide == null || profileCopy == null || bandRect == null)
            {
                return null;
            }

            Microsoft.Office.Interop.PowerPoint.Application app = null;
            try
            {
                app = slide.Application;
            }
            catch { /* ignore */ }

            // The Ids are captured before any merge, so shapes created by a merge can be
            // recognised as new. The band's top, height and width are read now because the band
            // may not survive the merge.
            var beforeIds = SnapshotShapeIds(slide);
            var profileId = TryReadShapeId(profileCopy);
            var bandId = TryReadShapeId(bandRect);
            var bandTop = ReadShapeTop(bandRect, 0f);
            var bandBottom = bandTop + ReadShapeHeight(bandRect, MeasureBandHeightPt);
            var clipWidth = ReadShapeWidth(bandRect, CmToPoints(0.15f));
            var bandHeight = ReadShapeHeight(bandRect, MeasureBandHeightPt);

            try
            {
                // The debug hook runs before the merge; MergeUiRestore runs in the finally block
                // even when every strategy fails.
                MergeUiPrepare?.Invoke();
                // Outside batch mode, or whenever timing is relaxed, the window is activated
                // before each merge.
                if (!IsBatchMeasureActive || relaxedMergeTiming)
                {
                    PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);
                }

                // Sleeps 60 ms with a debug hook, 20 ms in batch and 25 ms otherwise; relaxed
                // timing forces 25 ms.
                MergeThreadSleep(60, 20, 25, relaxedMergeTiming);

                var fragment = TryMergeIntersectCore(
                    slide,
                    app,
                    profileCopy,
                    bandRect,
                    beforeIds,
                    profileId,
                    bandId,
                    bandTop,
                    bandBottom,
                    bandHeight,
                    clipWidth);
                if (fragment != null)
                {
                    return fragment;
                }

                // Succeeds at once for a freeform copy and fails for types other than auto shapes;
                // the second core merge runs only when a conversion is in place.
                if (TryConvertProfileCopyToFreeform(profileCopy))
                {
                    fragment = TryMergeIntersectCore(
                        slide,
                        app,
                        profileCopy,
                        bandRect,
                        beforeIds,
                        profileId,
                        bandId,
                        bandTop,
                        bandBottom,
                        bandHeight,
                        clipWidth);
                    if (fragment != null)
                    {
                        return fragment;
                    }
                }

                // Falls back to ribbon commands that act on the current selection, trying two
                // control ids in turn.
                fragment = TryMergeViaExecuteMso(app, slide, profileCopy, bandRect, "ShapeIntersect", beforeIds, profileId, bandId, bandTop, bandBottom, bandHeight, clipWidth);
                if (fragment != null)
                {
                    return fragment;
                }

                fragment = TryMergeViaExecuteMso(app, slide, profileCopy, bandRect, "ShapesIntersect", beforeIds, profileId, bandId, bandTop, bandBottom, bandHeight, clipWidth);
                if (fragment != null)
                {
                    return fragment;
                }

                // Last resort: a merge may have changed the slide without any call reporting it,
                // so the slide is scanned for a new shape that looks like the intersection.
                return TryFindIntersectFragmentOnSlide(
                    slide,
                    beforeIds,
                    profileId,
                    bandId,
                    bandTop,
                    bandBottom,
                    bandHeight,
                    clipWidth);
            }
            finally
            {
                try
                {
                    // Exceptions from the restore hook are swallowed so they do not replace the
                    // method's result.
                    MergeUiRestore?.Invoke();
                }
                catch { /* ignore */ }
            }
        }

        private static float ReadShapeWidth(Shape shape, float fallback)
        {
            try
            {
                return shape != null ? shape.Width : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns -1 for a null shape or when reading Id throws.
        /// </summary>
        private static int TryReadShapeId(Shape shape)
        {
            try
            {
                return shape != null ? shape.Id : -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Walks the 1-based Shapes collection; shapes whose Id cannot be read are left out, and a
        /// failure of the collection itself returns the Ids gathered so far.
        /// </summary>
        private static HashSet<int> SnapshotShapeIds(Slide slide)
        {
            var set = new HashSet<int>();
            if (slide == null)
            {
                return set;
            }

            try
            {
                for (var i = 1; i <= slide.Shapes.Count; i++)
                {
                    try
                    {
                        set.Add(slide.Shapes[i].Id);
                    }
                    catch { /* ignore */ }
                }
            }
            catch { /* ignore */ }

            return set;
        }

        /// <summary>
        /// A candidate must be new since the snapshot, must be neither the copy nor the band, must
        /// not look like a band rectangle, must overlap the band vertically and must be at least
        /// 0.002 cm (≈ 0.057 pt) wide. The highest score wins.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape TryFindIntersectFragmentOnSlide(
            Slide slide,
            HashSet<int> beforeIds,
            int profileId,
            int bandId,
            float bandTop,
            float bandBottom,
            float bandHeight,
            float clipWidth)
        {
            if (slide == null || beforeIds == null)
            {
                return null;
            }

            Microsoft.Office.Interop.PowerPoint.Shape best = null;
            var bestScore = float.MinValue;
            try
            {
                for (var i = 1; i <= slide.Shapes.Count; i++)
                {
                    var shape = slide.Shapes[i];
                    if (shape == null)
                    {
                        continue;
                    }

                    int id;
                    try
                    {
                        id = shape.Id;
                    }
                    catch
                    {
                        continue;
                    }

                    if (id == profileId || id == bandId)
                    {
                        continue;
                    }

                    if (beforeIds.Contains(id))
                    {
                        continue;
                    }

                    if (LooksLikeBandRectangle(shape, bandHeight, clipWidth))
                    {
                        continue;
                    }

                    if (!VerticalOverlapsBand(shape, bandTop, bandBottom))
                    {
                        continue;
                    }

                    float width;
                    try
                    {
                        width = shape.Width;
                    }
                    catch
                    {
                        continue;
                    }

                    if (width < CmToPoints(0.002f))
                    {
                        continue;
                    }

                    // Score = width + max(0, clipWidth − |height − bandHeight|). Example with
                    // clipWidth 100 and band 0.567: a 40 pt wide, 0.6 pt tall piece scores about
                    // 139.97, a 50 pt wide, 30 pt tall one about 120.57, so the thin, band-high
                    // piece wins.
                    var score = width;
                    try
                    {
                        score += Math.Max(0f, clipWidth - Math.Abs(shape.Height - bandHeight));
                    }
                    catch { /* ignore */ }

                    // The comparison is strict, so of equal scores the shape earlier in the
                    // collection is kept.
                    if (score <= bestScore)
                    {
                        continue;
                    }

                    bestScore = score;
                    best = shape;
                }
            }
            catch { /* ignore */ }

            return best;
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape TryMergeIntersectCore(
            Slide slide,
            Microsoft.Office.Interop.PowerPoint.Application app,
            Microsoft.Office.Interop.PowerPoint.Shape profileCopy,
            Microsoft.Office.Interop.PowerPoint.Shape bandRect,
            HashSet<int> beforeIds,
            int profileId,
            int bandId,
            float bandTop,
            float bandBottom,
            float bandHeight,
            float clipWidth)
        {
            // Fixes the merge command to intersect; all ordering and result handling happens in
            // TryMergeShapesCore.
            return TryMergeShapesCore(
                slide,
                app,
                profileCopy,
                bandRect,
                MsoMergeIntersect,
                beforeIds,
                profileId,
                bandId,
                bandTop,
                bandBottom,
                bandHeight,
                clipWidth);
        }

        /// <summary>
        /// Reports whether the copy is now a freeform. An existing freeform returns true without
        /// change. Any type other than an auto shape returns false. An auto shape has its
        /// adjustments nudged, is converted, and is then checked by reading its type again.
        /// </summary>
        private static bool TryConvertProfileCopyToFreeform(Shape profileCopy)
        {
            if (profileCopy == null)
            {
                return false;
            }

            try
            {
                dynamic shape = profileCopy;
                if ((int)shape.Type == MsoFreeformType)
                {
                    return true;
                }

                if ((int)shape.Type != MsoAutoShapeType)
                {
                    return false;
                }

                TryNudgeAutoShapeAdjustmentsForMerge(profileCopy);
                shape.ConvertToFreeform();
                return (int)shape.Type == MsoFreeformType;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>避免径向渐变 AdjustmentValue=0 等极端几何导致 Merge 返回空引用。</summary>
        private static void TryNudgeAutoShapeAdjustmentsForMerge(Shape shape)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                dynamic s = shape;
                if ((int)s.Type != MsoAutoShapeType)
                {
                    return;
                }

                // Adjustment rules, applied per value: within 0.015 of 0 it becomes 0.02; near 1
                // it becomes 0.98; near 0.5 it becomes 0.52; otherwise, if v × 360 is within 0.75
                // of a multiple of 90, it gains 0.004. Example: 0.25 gives 90 % 90 = 0, so it
                // becomes 0.254. A failure stops the loop and leaves the earlier changes in place.
                var adjCount = (int)s.Adjustments.Count;
                for (var i = 1; i <= adjCount; i++)
                {
                    var v = (float)s.Adjustments[i];
                    if (Math.Abs(v) < 0.015f)
                    {
                        s.Adjustments[i] = DefaultMeasureBandHeightCm;
                    }
                    else if (Math.Abs(v - 1f) < 0.015f)
                    {
                        s.Adjustments[i] = 0.98f;
                    }
                    else if (Math.Abs(v - 0.5f) < 0.015f)
                    {
                        s.Adjustments[i] = 0.52f;
                    }
                    else if (Math.Abs(v * 360f % 90f) < 0.75f || Math.Abs(v * 360f % 90f - 90f) < 0.75f)
                    {
                        s.Adjustments[i] = v + 0.004f;
                    }
                }
            }
            catch
            {
            }
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape TryMergeShapesCore(
            Slide slide,
            Microsoft.Office.Interop.PowerPoint.Application app,
            Microsoft.Office.Interop.PowerPoint.Shape profileCopy,
            Microsoft.Office.Interop.PowerPoint.Shape bandRect,
            int mergeCmd,
            HashSet<int> beforeIds,
            int profileId,
            int bandId,
            float bandTop,
            float bandBottom,
            float bandHeight,
            float clipWidth)
        {
            if (slide == null || profileCopy == null || bandRect == null)
            {
                return null;
            }

            // Outside batch mode the window is activated before each core merge; inside a batch
            // this is skipped even with relaxed timing.
            if (!IsBatchMeasureActive)
            {
                PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);
            }

            // Both stacking orders are tried, and within each order both shapes take a turn as
            // MergeShapes' primary shape, so up to four merge calls are made.
            var orderings = new[]
            {
                new { Primary = profileCopy, Secondary = bandRect },
                new { Primary = bandRect, Secondary = profileCopy }
            };

            foreach (var order in orderings)
            {
                try
                {
                    // An earlier merge can delete either shape; a pair whose Id no longer reads is
                    // skipped.
                    if (!ShapeStillOnSlide(order.Primary) || !ShapeStillOnSlide(order.Secondary))
                    {
                        continue;
                    }

                    // Brings the primary shape to the front and sends the secondary to the back; a
                    // failure here does not stop the merge.
                    try
                    {
                        ((dynamic)order.Primary).ZOrder(0);
                        ((dynamic)order.Secondary).ZOrder(1);
                    }
                    catch { /* ignore */ }

                    // Both the range and the window selection are set before merging; without a
                    // range this ordering is skipped.
                    var selectionRange = TryBuildTwoShapeRange(slide, order.Primary, order.Secondary);
                    if (selectionRange == null)
                    {
                        continue;
                    }

                    dynamic merge = selectionRange;
                    TrySelectTwoShapes(app, slide, order.Primary, order.Secondary);
                    MergeThreadSleep(50, 10, 25);

                    object mergedReturn = null;
                    try
                    {
                        // A throwing MergeShapes is not final: ResolveMergeResult still checks the
                        // return value and scans the slide for shapes the merge may have created
                        // anyway.
                        mergedReturn = merge.MergeShapes(mergeCmd, order.Primary);
                    }
                    catch { /* ignore */ }

                    var fragment = ResolveMergeResult(
                        app,
                        slide,
                        mergedReturn,
                        beforeIds,
                        profileId,
                        bandId,
                        bandTop,
                        bandBottom,
                        bandHeight,
                        clipWidth,
                        order.Primary,
                        order.Secondary);
                    if (fragment != null)
                    {
                        return fragment;
                    }

                    // Second try in the same order, with the other shape as the primary whose
                    // formatting the merge keeps.
                    try
                    {
                        mergedReturn = merge.MergeShapes(mergeCmd, order.Secondary);
                    }
                    catch { /* ignore */ }

                    fragment = ResolveMergeResult(
                        app,
                        slide,
                        mergedReturn,
                        beforeIds,
                        profileId,
                        bandId,
                        bandTop,
                        bandBottom,
                        bandHeight,
                        clipWidth,
                        order.Secondary,
                        order.Primary);
                    if (fragment != null)
                    {
                        return fragment;
                    }
                }
                catch { /* try next order */ }
            }

            return null;
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape ResolveMergeResult(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Slide slide,
            object mergedReturn,
            HashSet<int> beforeIds,
            int profileId,
            int bandId,
            float bandTop,
            float bandBottom,
            float bandHeight,
            float clipWidth,
            Microsoft.Office.Interop.PowerPoint.Shape primary = null,
            Microsoft.Office.Interop.PowerPoint.Shape secondary = null)
        {
            // The host helper is asked first, given the raw return value, the Id snapshot and both
            // inputs.
            var fromHost = ShapeMergeHostHelper.TryResolve(
                app,
                slide,
                mergedReturn,
                beforeIds,
                primary,
                secondary);
            if (fromHost != null)
            {
                return fromHost;
            }

            // Waits 30 ms with a debug hook and 15 ms otherwise before scanning, so new shapes
            // appear in the collection.
            MergeThreadSleep(30, 15, 15);

            return TryFindIntersectFragmentOnSlide(
                slide,
                beforeIds,
                profileId,
                bandId,
                bandTop,
                bandBottom,
                bandHeight,
                clipWidth);
        }

        /// <summary>
        /// Merge 成功后原节点可能被删除/重建；ZOrder 前须按 Id 重取，否则会报 ID 无效。
        /// </summary>
        private static Shape RefreshShapeReference(Slide slide, Shape shape)
        {
            if (shape == null || slide == null)
            {
                return shape;
            }

            try
            {
                // Looks the shape up again by Id in the collection, then by name, and falls back
                // to the reference it was given.
                var id = shape.Id;
                for (var i = 1; i <= slide.Shapes.Count; i++)
                {
                    var candidate = slide.Shapes[i];
                    if (candidate != null && candidate.Id == id)
                    {
                        return candidate;
                    }
                }
            }
            catch { /* ignore */ }

            try
            {
                return slide.Shapes[shape.Name];
            }
            catch
            {
                return shape;
            }
        }

        /// <summary>
        /// A deleted COM shape throws when its Id is read, so any exception here counts as gone.
        /// </summary>
        private static bool ShapeStillOnSlide(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                _ = shape.Id;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Selects both shapes, waits, runs the ribbon command by control id, and waits again. The
        /// result is then resolved with a null return value, so only the host helper and the slide
        /// scan can find the fragment.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape TryMergeViaExecuteMso(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Slide slide,
            Shape profileCopy,
            Shape bandRect,
            string controlId,
            HashSet<int> beforeIds,
            int profileId,
            int bandId,
            float bandTop,
            float bandBottom,
            float bandHeight,
            float clipWidth)
        {
            if (app == null || slide == null || profileCopy == null || bandRect == null)
            {
                return null;
            }

            if (!IsBatchMeasureActive)
            {
                PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);
            }
            try
            {
                // The ribbon command acts on the selection, so nothing runs unless both shapes
                // could be selected.
                if (!TrySelectTwoShapes(app, slide, profileCopy, bandRect))
                {
                    return null;
                }

                MergeThreadSleep(50, 10, 25);

                if (!OfficeCommandBarsHelper.TryExecuteMso(app, controlId, out _))
                {
                    return null;
                }

                MergeThreadSleep(30, 15, 15);

                return ResolveMergeResult(
                    app,
                    slide,
                    null,
                    beforeIds,
                    profileId,
                    bandId,
                    bandTop,
                    bandBottom,
                    bandHeight,
                    clipWidth,
                    profileCopy,
                    bandRect);
            }
            catch
            {
                return null;
            }
        }

        private static Microsoft.Office.Interop.PowerPoint.ShapeRange TryBuildTwoShapeRange(
            Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape first,
            Microsoft.Office.Interop.PowerPoint.Shape second)
        {
            if (slide == null || first == null || second == null)
            {
                return null;
            }

            try
            {
                // The range is first built by name; if that throws, the 1-based collection
                // positions found by Id are used instead.
                return slide.Shapes.Range(new object[] { first.Name, second.Name });
            }
            catch
            {
                // ignore range-by-name failures
            }

            var firstIndex = FindShapeCollectionIndex(slide, first);
            var secondIndex = FindShapeCollectionIndex(slide, second);
            if (firstIndex < 1 || secondIndex < 1)
            {
                return null;
            }

            try
            {
                return slide.Shapes.Range(new object[] { firstIndex, secondIndex });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the 1-based position of the shape with the same Id, or -1 when none matches or
        /// the lookup throws.
        /// </summary>
        private static int FindShapeCollectionIndex(Slide slide, Shape shape)
        {
            if (slide == null || shape == null)
            {
                return -1;
            }

            try
            {
                var id = shape.Id;
                for (var i = 1; i <= slide.Shapes.Count; i++)
                {
                    if (slide.Shapes[i].Id == id)
                    {
                        return i;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return -1;
        }

        /// <summary>
        /// First selects through a two-shape range and accepts it only when the window reports a
        /// shape selection of at least two shapes. Otherwise the shapes are selected one by one,
        /// and that path returns true whenever both Select calls complete, without checking the
        /// resulting selection.
        /// </summary>
        private static bool TrySelectTwoShapes(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Slide slide,
            Shape first,
            Shape second)
        {
            if (first == null || second == null)
            {
                return false;
            }

            if (slide != null)
            {
                var range = TryBuildTwoShapeRange(slide, first, second);
                if (range != null)
                {
                    try
                    {
                        range.Select();
                        var sel = app?.ActiveWindow?.Selection;
                        if (sel != null
                            && sel.Type == PpSelectionType.ppSelectionShapes
                            && sel.ShapeRange.Count >= 2)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // try per-shape selection below
                    }
                }
            }

            try
            {
                ((dynamic)first).Select();
                ((dynamic)second).Select(MsoTriStateTrue);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A non-shape gives null; a shape that is not a group is returned as it is; a group with
        /// exactly one item gives that item; any other group, or a read failure, gives the group
        /// itself.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape UnwrapMergeResult(object merged)
        {
            if (!(merged is Microsoft.Office.Interop.PowerPoint.Shape shape))
            {
                return null;
            }

            try
            {
                if ((int)shape.Type != MsoShapeGroup)
                {
                    return shape;
                }

                var items = shape.GroupItems;
                if (items != null && items.Count >= 1)
                {
                    return items.Count == 1 ? items[1] : shape;
                }

                return shape;
            }
            catch
            {
                return shape;
            }
        }

        /// <summary>
        /// 从 ∩Dup 碎片读取横向跨度：优先 GroupItems 中与贴片高度一致的切片叶子，避免剖面轮廓参与 Min/Max 导致半径偏大。
        /// </summary>
        private static bool TryReadRadiiFromIntersectFragment(
            Shape fragment,
            float axisX,
            float profileLeftPt,
            float profileWidthPt,
            float y0,
            float y1,
            float bandHeight,
            float clipWidth,
            bool materialOnPositiveX,
            out float innerRadius,
            out float outerRadius,
            out float fragmentLeft,
            out float fragmentWidth)
        {
            innerRadius = 0f;
            outerRadius = 0f;
            fragmentLeft = 0f;
            fragmentWidth = 0f;

            if (fragment == null)
            {
                return false;
            }

            // Three readings, tried in order, each of which must also pass
            // TryComputeRadiiFromSpan: the whole fragment's span when it overlaps the window and
            // is not a band rectangle; the union of its qualifying leaves; and the single best
            // slice leaf.
            if (!LooksLikeBandRectangle(fragment, bandHeight, clipWidth)
                && VerticalOverlapsBand(fragment, y0, y1)
                && TryReadShapeHorizontalSpan(fragment, out var left, out var width)
                && TryComputeRadiiFromSpan(
                    axisX,
                    left,
                    width,
                    profileLeftPt,
                    profileWidthPt,
                    materialOnPositiveX,
                    out innerRadius,
                    out outerRadius))
            {
                fragmentLeft = left;
                fragmentWidth = width;
                return true;
            }

            if (TryReadFragmentHorizontalUnion(fragment, y0, y1, bandHeight, clipWidth, out left, out width)
                && TryComputeRadiiFromSpan(
                    axisX,
                    left,
                    width,
                    profileLeftPt,
                    profileWidthPt,
                    materialOnPositiveX,
                    out innerRadius,
                    out outerRadius))
            {
                fragmentLeft = left;
                fragmentWidth = width;
                return true;
            }

            if (TryPickBandSliceLeaf(fragment, y0, y1, bandHeight, clipWidth, out var sliceLeaf)
                && TryReadShapeHorizontalSpan(sliceLeaf, out left, out width)
                && TryComputeRadiiFromSpan(
                    axisX,
                    left,
                    width,
                    profileLeftPt,
                    profileWidthPt,
                    materialOnPositiveX,
                    out innerRadius,
                    out outerRadius))
            {
                fragmentLeft = left;
                fragmentWidth = width;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rejects spans under 0.005 cm (≈ 0.142 pt). After computing, the outer radius must reach
        /// 0.015 cm (≈ 0.425 pt) and the ring width 0.004 cm (≈ 0.113 pt), otherwise the reading is
        /// refused even though the outputs are filled.
        /// </summary>
        private static bool TryComputeRadiiFromSpan(
            float axisX,
            float left,
            float width,
            float profileLeftPt,
            float profileWidthPt,
            bool materialOnPositiveX,
            out float innerRadius,
            out float outerRadius)
        {
            innerRadius = 0f;
            outerRadius = 0f;
            if (width < CmToPoints(MinMeasureBandHeightCm))
            {
                return false;
            }

            ComputeRadiiFromBounds(
                axisX,
                left,
                width,
                out innerRadius,
                out outerRadius,
                profileLeftPt,
                profileWidthPt,
                materialOnPositiveX);

            return outerRadius >= CmToPoints(0.015f)
                   && ComputeRingWidth(innerRadius, outerRadius) >= CmToPoints(0.004f);
        }

        /// <summary>
        /// Takes the leftmost Left and rightmost right edge over the leaves that overlap the window
        /// and do not look like the band. Example: leaves at 60–90 and 110–140 give left 60 and
        /// width 80. A COM failure reading a leaf propagates to the caller.
        /// </summary>
        private static bool TryReadFragmentHorizontalUnion(
            Shape fragment,
            float y0,
            float y1,
            float bandHeight,
            float clipWidth,
            out float left,
            out float width)
        {
            left = 0f;
            width = 0f;
            var leaves = new List<Shape>();
            CollectShapeLeaves(fragment, leaves);
            var found = false;
            var minX = float.MaxValue;
            var maxR = float.MinValue;
            foreach (var leaf in leaves)
            {
                if (LooksLikeBandRectangle(leaf, bandHeight, clipWidth)
                    || !VerticalOverlapsBand(leaf, y0, y1))
                {
                    continue;
                }

                minX = Math.Min(minX, leaf.Left);
                maxR = Math.Max(maxR, leaf.Left + leaf.Width);
                found = true;
            }

            if (!found)
            {
                return false;
            }

            left = minX;
            width = Math.Max(0f, maxR - minX);
            return width > 0.01f;
        }

        /// <summary>
        /// Flattens nested groups depth-first. A failure while reading one branch drops the rest of
        /// that branch but keeps the leaves already collected.
        /// </summary>
        private static void CollectShapeLeaves(Shape shape, List<Shape> sink)
        {
            if (shape == null || sink == null)
            {
                return;
            }

            try
            {
                if ((int)shape.Type == MsoShapeGroup)
                {
                    foreach (Shape item in shape.GroupItems)
                    {
                        CollectShapeLeaves(item, sink);
                    }

                    return;
                }

                sink.Add(shape);
            }
            catch
            {
                // ignore leaf enumeration failures
            }
        }

        /// <summary>
        /// True only for a rectangle auto shape at least 90% of the clip width with a height
        /// between 0.55 × band and 1.45 × band + 0.02 cm. Example: band 0.567 and clip 100 need
        /// width ≥ 90 and height between about 0.312 and 1.389 pt.
        /// </summary>
        private static bool LooksLikeBandRectangle(Shape shape, float bandHeight, float clipWidth)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                if ((int)shape.AutoShapeType != MsoAutoShapeRectangle)
                {
                    return false;
                }

                var w = shape.Width;
                var h = shape.Height;
                return w >= clipWidth * 0.9f
                       && h >= bandHeight * 0.55f
                       && h <= bandHeight * 1.45f + CmToPoints(DefaultMeasureBandHeightCm);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Overlap test with 0.01 pt of tolerance at each end, so shapes that only touch the
        /// window's edges do not count; a read failure gives false.
        /// </summary>
        private static bool VerticalOverlapsBand(Shape shape, float y0, float y1)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                var top = shape.Top;
                var bottom = top + shape.Height;
                return bottom > y0 + 0.01f && top < y1 - 0.01f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A single shape is accepted if it is plausible. In a group, the item with the highest
        /// score width − 0.01 × |width − clipWidth| wins, so wider items nearly always win. Example
        /// with clip 100: width 40 scores 39.4 and width 60 scores 59.6.
        /// </summary>
        private static bool TryPickBandSliceLeaf(
            Shape fragment,
            float y0,
            float y1,
            float bandHeight,
            float clipWidth,
            out Shape sliceLeaf)
        {
            sliceLeaf = null;
            if (fragment == null)
            {
                return false;
            }

            try
            {
                if ((int)fragment.Type != MsoShapeGroup)
                {
                    if (LooksLikeBandRectangle(fragment, bandHeight, clipWidth)
                        || !IsPlausibleSliceFragment(fragment, y0, y1, bandHeight, clipWidth))
                    {
                        return false;
                    }

                    sliceLeaf = fragment;
                    return true;
                }

                var items = fragment.GroupItems;
                if (items == null || items.Count < 1)
                {
                    return false;
                }

                Shape best = null;
                var bestScore = float.MinValue;
                for (var i = 1; i <= items.Count; i++)
                {
                    var candidate = items[i];
                    if (LooksLikeBandRectangle(candidate, bandHeight, clipWidth)
                        || !IsPlausibleSliceFragment(candidate, y0, y1, bandHeight, clipWidth))
                    {
                        continue;
                    }

                    // A failure reading this Width is caught by the outer handler and fails the
                    // whole pick.
                    var diff = Math.Abs(candidate.Width - clipWidth);
                    var score = -diff * 0.01f;
                    try
                    {
                        score += candidate.Width;
                    }
                    catch { /* ignore */ }

                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }

                if (best == null)
                {
                    return false;
                }

                sliceLeaf = best;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Plausible means not a band rectangle, at least 0.005 cm wide, and overlapping the window
        /// with 0.01 pt of tolerance.
        /// </summary>
        private static bool IsPlausibleSliceFragment(Shape shape, float y0, float y1, float bandHeight, float clipWidth)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                if (LooksLikeBandRectangle(shape, bandHeight, clipWidth))
                {
                    return false;
                }

                var top = shape.Top;
                var bottom = top + shape.Height;
                if (shape.Width < CmToPoints(MinMeasureBandHeightCm))
                {
                    return false;
                }

                return bottom > y0 + 0.01f && top < y1 - 0.01f;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryReadShapeHorizontalSpan(Shape shape, out float left, out float width)
        {
            left = 0f;
            width = 0f;
            if (shape == null)
            {
                return false;
            }

            try
            {
                // For a group, the span is taken over all non-null items and must be wider than
                // 0.01 pt.
                if ((int)shape.Type == MsoShapeGroup)
                {
                    var items = shape.GroupItems;
                    if (items == null || items.Count < 1)
                    {
                        return false;
                    }

                    var minX = float.MaxValue;
                    var maxR = float.MinValue;
                    for (var i = 1; i <= items.Count; i++)
                    {
                        var it = items[i];
                        if (it == null)
                        {
                            continue;
                        }

                        minX = Math.Min(minX, it.Left);
                        maxR = Math.Max(maxR, it.Left + it.Width);
                    }

                    left = minX;
                    width = Math.Max(0f, maxR - minX);
                    return width > 0.01f;
                }

                left = shape.Left;
                width = shape.Width;
                // A single shape passes if either its width or its height exceeds 0.01 pt; a
                // zero-width shape that passes here is then refused by the width check in
                // TryComputeRadiiFromSpan.
                return width > 0.01f || shape.Height > 0.01f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 合并前统一副本外观：实心填充、去线条、隐藏三维，并关闭阴影/柔边/发光；只改副本，不动源截面。
        /// </summary>
        private static void TryPrepareProfileCopyForMerge(Microsoft.Office.Interop.PowerPoint.Shape profileCopy)
        {
            if (profileCopy == null)
            {
                return;
            }

            // The fill is made solid and opaque and the outline removed before the 3D format is
            // hidden and the effects are cleared.
            TryEnsureSolidFillForMerge(profileCopy);

            ShapeThreeDFormatHelper.TryHideLeafThreeD(profileCopy);

            try
            {
                dynamic dyn = profileCopy;
                // Shadow off and soft edge and glow radii zeroed; a failure on any of these skips
                // the ones after it.
                dyn.Shadow.Visible = 0;
                dyn.SoftEdge.Radius = 0f;
                dyn.Glow.Radius = 0f;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Shows the fill, makes it solid and fully opaque, and hides the outline; a failure
        /// partway leaves the earlier settings in place.
        /// </summary>
        private static void TryEnsureSolidFillForMerge(Shape shape)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                dynamic dyn = shape;
                dyn.Fill.Visible = MsoTriStateTrue;
                dyn.Fill.Solid();
                dyn.Fill.Transparency = 0f;
                dyn.Line.Visible = 0;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>为 IsIntersect 提供稳定 RGB，避免梯度/不透明 Fill 影响布尔求解；副本可见色便于调试。</summary>
        private static void TryPrepareBandRectForIntersect(
            Shape bandRect,
            bool debugVisible = false)
        {
            if (bandRect == null)
            {
                return;
            }

            try
            {
                dynamic dyn = bandRect;
                dyn.Fill.Visible = MsoTriStateTrue;
                dyn.Fill.Solid();
                // Debug mode gives the band a distinct fill and a thin outline; otherwise it is
                // filled with no outline.
                dyn.Fill.ForeColor.RGB = debugVisible ? 0x00A5FF : 0xFFFFFF;
                dyn.Fill.Transparency = 0f;
                dyn.Line.Visible = debugVisible ? MsoTriStateTrue : 0;
                if (debugVisible)
                {
                    dyn.Line.ForeColor.RGB = 0x0000FF;
                    dyn.Line.Weight = 0.75f;
                }

                ShapeThreeDFormatHelper.TryHideLeafThreeD(bandRect);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Copies left, top, width, height and rotation in that order; a failure partway leaves the
        /// copy partly synced.
        /// </summary>
        private static void SyncShapePlacement(Shape source, Shape copy)
        {
            if (source == null || copy == null)
            {
                return;
            }

            try
            {
                copy.Left = source.Left;
                copy.Top = source.Top;
                copy.Width = source.Width;
                copy.Height = source.Height;
                copy.Rotation = source.Rotation;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 将副本 ∩ 瞬时矩形的几何碎片转为半径。横向 left/width 来自布尔碎片边界，
        /// 内孔按材料侧推断，避免剖面包络与 0~inner 条并列时 Min 回退为瞬时矩形横向选框。
        /// </summary>
        /// <param name="profileLeftPt">副本截面左缘（pt），用于推断材料侧；NaN 则不使用。</param>
        /// <param name="profileWidthPt">副本截面宽度（pt）。</param>
        internal static void ComputeRadiiFromBounds(
            float axisX,
            float left,
            float width,
            out float innerRadius,
            out float outerRadius,
            float profileLeftPt = float.NaN,
            float profileWidthPt = float.NaN,
            bool? materialOnPositiveX = null)
        {
            // A negative width is treated as zero, so the span collapses to its left edge.
            width = Math.Max(0f, width);
            var right = left + width;
            // The axis counts as a flat edge when it lies within 0.75 pt of the profile's left or
            // right edge; an explicit material side overrides the inferred one.
            var axisOnFlatEdge = IsAxisOnProfileVerticalFlatEdge(axisX, profileLeftPt, profileWidthPt);
            var materialRight = materialOnPositiveX
                                ?? InferMaterialOnPositiveX(axisX, profileLeftPt, profileWidthPt);

            // Span wholly left of the axis. Example: axis 100, span 60–90 gives inner 10 and outer
            // 40. On a flat edge the inner radius is forced to 0 and the outer stays 40.
            if (right <= axisX - 0.01f)
            {
                if (axisOnFlatEdge)
                {
                    innerRadius = 0f;
                    outerRadius = axisX - left;
                }
                else
                {
                    innerRadius = axisX - right;
                    outerRadius = axisX - left;
                }

                return;
            }

            // Span wholly right of the axis, mirrored. Example: axis 100, span 110–150 gives inner
            // 10 and outer 50, or 0 and 50 on a flat edge.
            if (left >= axisX + 0.01f)
            {
                if (axisOnFlatEdge)
                {
                    innerRadius = 0f;
                    outerRadius = right - axisX;
                }
                else
                {
                    innerRadius = left - axisX;
                    outerRadius = right - axisX;
                }

                return;
            }

            // The span crosses the axis. It counts as material on both sides only if the outer
            // distance exceeds 0.55 pt, the inner distance is at least 0.08 cm (≈ 2.27 pt), the
            // two distances differ by at most 18% of the outer one, and the profile itself extends
            // past the axis on both sides.
            var rDist = Math.Abs(left - axisX);
            var rDist2 = Math.Abs(right - axisX);
            var outerCandidate = Math.Max(rDist, rDist2);
            var innerCandidate = Math.Min(rDist, rDist2);
            var spanBothSidesOfAxis = outerCandidate > 0.55f
                                      && innerCandidate >= CmToPoints(0.08f)
                                      && Math.Abs(rDist - rDist2) <= outerCandidate * 0.18f
                                      && ProfileMaterialSpansBothSidesOfAxis(axisX, profileLeftPt, profileWidthPt);

            // Solid case. Example: axis 100, span 99.8–140, material on the right: distances 0.2
            // and 40 fail the both-sides test, giving inner 0 and outer 40. If the material-side
            // distance is under 0.55 pt, the larger distance is used.
            if (axisOnFlatEdge || !spanBothSidesOfAxis)
            {
                innerRadius = 0f;
                outerRadius = materialRight ? rDist2 : rDist;
                if (outerRadius < 0.55f)
                {
                    outerRadius = outerCandidate;
                }

                return;
            }

            // Symmetric case. Example: axis 100, span 60–135, profile 50–150: distances 40 and 35
            // differ by 5, within 7.2, giving inner 35 and outer 40. An inner radius under 0.55 pt
            // becomes 0.
            innerRadius = innerCandidate;
            outerRadius = outerCandidate;
            if (innerRadius < 0.55f)
            {
                innerRadius = 0f;
            }
        }

        private static bool ProfileMaterialSpansBothSidesOfAxis(
            float axisX,
            float profileLeftPt,
            float profileWidthPt)
        {
            // NaN or a profile narrower than 0.01 pt gives false; otherwise the axis must lie more
            // than 0.55 pt inside both profile edges.
            if (float.IsNaN(profileLeftPt) || float.IsNaN(profileWidthPt) || profileWidthPt < 0.01f)
            {
                return false;
            }

            var profileRight = profileLeftPt + profileWidthPt;
            var sinceLeft = axisX - profileLeftPt;
            var toRight = profileRight - axisX;
            return sinceLeft > 0.55f && toRight > 0.55f;
        }

        private static bool InferMaterialOnPositiveX(
            float axisX,
            float profileLeftPt,
            float profileWidthPt)
        {
            // Without usable profile bounds the material is assumed to be on the positive side.
            if (float.IsNaN(profileLeftPt) || float.IsNaN(profileWidthPt) || profileWidthPt < 0.01f)
            {
                return true;
            }

            var profileRight = profileLeftPt + profileWidthPt;
            var materialAmountPositive = Math.Max(0f, profileRight - axisX);
            var materialAmountNegative = Math.Max(0f, axisX - profileLeftPt);
            // Example: profile 80–200 with axis 100 has 100 pt of material on the positive side
            // and 20 on the negative, so positive. When the amounts differ by 0.5 pt or less, the
            // profile's centre decides.
            if (Math.Abs(materialAmountPositive - materialAmountNegative) > 0.5f)
            {
                return materialAmountPositive > materialAmountNegative;
            }

            return (profileLeftPt + profileWidthPt * 0.5f) > axisX;
        }

        internal static bool IsAxisOnProfileVerticalFlatEdge(
            float axisX,
            float profileLeftPt,
            float profileWidthPt)
        {
            // NaN bounds or a profile narrower than 0.01 pt never count as a flat edge.
            if (float.IsNaN(profileLeftPt) || float.IsNaN(profileWidthPt) || profileWidthPt < 0.01f)
            {
                return false;
            }

            var profileRight = profileLeftPt + profileWidthPt;
            return Math.Abs(axisX - profileLeftPt) <= 0.75f || Math.Abs(axisX - profileRight) <= 0.75f;
        }

        internal static float ComputeRingWidth(float innerRadius, float outerRadius)
        {
            // Never negative: an inner radius larger than the outer gives 0.
            return Math.Max(0f, outerRadius - innerRadius);
        }

        /// <summary>
        /// Scope object for batch measuring: its constructor raises the shared depth and switches
        /// off ScreenUpdating, and Dispose undoes both once.
        /// </summary>
        private sealed class LatheBatchMeasureScope : IDisposable
        {
            private readonly Microsoft.Office.Interop.PowerPoint.Application _app;
            private readonly bool _prevScreenUpdating;
            /// <summary>
            /// True only when the previous ScreenUpdating value was read and the switch-off
            /// succeeded; only then does Dispose write the saved value back.
            /// </summary>
            private readonly bool _hadScreenUpdating;
            private bool _disposed;

            internal LatheBatchMeasureScope(Microsoft.Office.Interop.PowerPoint.Application app)
            {
                _app = app;
                _batchMeasureDepth++;
                _hadScreenUpdating = false;
                _prevScreenUpdating = true;
                try
                {
                    if (_app != null)
                    {
                        dynamic dynApp = _app;
                        _prevScreenUpdating = (bool)dynApp.ScreenUpdating;
                        dynApp.ScreenUpdating = false;
                        _hadScreenUpdating = true;
                    }
                }
                catch
                {
                    // ignore
                }

                try
                {
                    // The window is activated once here, for the slide in the active view. While
                    // the depth is raised, the merge helpers skip their own activation, and
                    // TryMergeIntersect does too unless timing is relaxed.
                    var viewSlide = _app?.ActiveWindow?.View?.Slide;
                    if (viewSlide != null)
                    {
                        PowerPointFocusHelper.TryActivateForShapeEdit(_app, (Slide)viewSlide);
                    }
                }
                catch
                {
                    // ignore
                }
            }

            public void Dispose()
            {
                // A second Dispose does nothing, so the depth is lowered only once per scope.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // Clamped at zero so the depth can never turn negative.
                _batchMeasureDepth = Math.Max(0, _batchMeasureDepth - 1);
                if (_hadScreenUpdating)
                {
                    try
                    {
                        ((dynamic)_app).ScreenUpdating = _prevScreenUpdating;
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }
    }
}
