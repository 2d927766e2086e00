/*
 * Keeps scale bars attached to a single selected picture by caching that picture's id and bounds
 * in static fields and re-syncing only when the bounds move. Poll is called repeatedly: the first
 * time it sees a picture it only records a baseline, and later calls run
 * QuickScaleBarService.SyncScaleBarsForPicture when left, top, width or height changes by at least
 * MoveEpsilonPt. Selection changes and failed reads reset the tracked id, so the next poll starts
 * a fresh baseline. Size-change events sync at once and refresh the cache, so polling does not
 * sync the same change again.
 */
using System;
using PowerPt = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 选中单张图片移动时，轮询坐标后同步量尺（其它对象变化不轮询）。
    /// </summary>
    internal static class QuickScaleBarPictureFollowService
    {
        /// <summary>
        /// Differences below a quarter point count as no movement: left going from 100 to 100.2
        /// triggers nothing, while 100.3 triggers a sync.
        /// </summary>
        private const float MoveEpsilonPt = 0.25f;

        /// <summary>
        /// Zero means nothing is tracked; ClearTrack resets only this field and leaves the old
        /// bounds to be overwritten at the next baseline.
        /// </summary>
        private static int _trackedPicId;
        private static float _left, _top, _width, _height;

        /// <summary>
        /// 选择变化：当前不是单张可排版图片时清空跟踪缓存。
        /// </summary>
        internal static void HandleWindowSelectionChanged(PowerPt.Application app)
        {
            // When a single picture is selected, the cache is kept as it is, so a picture that
            // stays selected keeps its baseline.
            if (!TryGetSingleTrackedPicture(app, out PowerPt.Slide slide, out PowerPt.Shape pic))
            {
                ClearTrack();
                return;
            }
        }

        /// <summary>
        /// 选择变化（Connect 合并后调用）：清空图片跟踪缓存；离开标定比例尺正文编辑时按正文重排比例尺。
        /// </summary>
        internal static void TryAttachCalibrationLabelAfterQuickScaleSelectionChange(PowerPt.Application app)
        {
            HandleWindowSelectionChanged(app);
            if (app?.ActiveWindow != null)
                QuickScaleCalBarAutoRelengthService.OnWindowSelectionChange(app, app.ActiveWindow.Selection);
        }

        /// <summary>
        /// 图片尺寸变化后立即同步一次，避免必须再次选中图片。
        /// </summary>
        internal static void HandleAfterShapeSizeChange(PowerPt.Shape shp)
        {
            if (shp == null || !ShapePictureHelper.IsArrangeTargetPicture(shp))
                return;
            PowerPt.Slide slide = ShapePictureHelper.TryGetSlideFromShape(shp);
            if (slide == null)
                return;
            try
            {
                QuickScaleBarService.SyncScaleBarsForPicture(slide, shp);
            }
            catch
            {
                // 静默忽略同步失败。
            }

            // The cache is refreshed only for the tracked picture, which stops the next Poll from
            // treating this resize as a new change and syncing twice.
            if (_trackedPicId == shp.Id && TryReadBounds(shp, out float l, out float t, out float w, out float h))
            {
                _left = l;
                _top = t;
                _width = w;
                _height = h;
            }
        }

        /// <summary>
        /// 轮询：当前坐标变化时才做同步。
        /// </summary>
        internal static void Poll(PowerPt.Application app)
        {
            if (!TryGetSingleTrackedPicture(app, out PowerPt.Slide slide, out PowerPt.Shape pic))
            {
                ClearTrack();
                return;
            }

            if (!TryReadBounds(pic, out float left, out float top, out float width, out float height))
            {
                ClearTrack();
                return;
            }

            int id = pic.Id;
            // A newly seen picture only sets the baseline; its current position is not synced.
            if (_trackedPicId != id)
            {
                _trackedPicId = id;
                _left = left;
                _top = top;
                _width = width;
                _height = height;
                return;
            }

            if (NearlyEqual(left, _left) && NearlyEqual(top, _top)
                && NearlyEqual(width, _width) && NearlyEqual(height, _height))
                return;

            try
            {
                QuickScaleBarService.SyncScaleBarsForPicture(slide, pic);
            }
            catch
            {
                // 静默忽略同步失败，避免影响主界面轮询。
            }

            // The baseline moves even when the sync throws, so a failing sync is not retried on
            // every poll for the same bounds.
            _left = left;
            _top = top;
            _width = width;
            _height = height;
        }

        private static bool TryGetSingleTrackedPicture(PowerPt.Application app,
            out PowerPt.Slide slide, out PowerPt.Shape pic)
        {
            slide = null;
            pic = null;
            try
            {
                if (app == null || app.ActiveWindow?.View?.Slide == null)
                    return false;
                slide = (PowerPt.Slide)app.ActiveWindow.View.Slide;
                PowerPt.Selection sel = app.ActiveWindow.Selection;
                if (sel == null || sel.Type != PowerPt.PpSelectionType.ppSelectionShapes
                    || sel.ShapeRange.Count != 1)
                    return false;
                // ShapeRange is 1-based, and the count check above guarantees exactly one shape.
                pic = sel.ShapeRange[1];
                if (!ShapePictureHelper.IsArrangeTargetPicture(pic))
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryReadBounds(PowerPt.Shape pic,
            out float left, out float top, out float width, out float height)
        {
            left = top = width = height = 0f;
            try
            {
                left = FigureRegionExportHelper.AccumulateLeftTop(pic, true);
                top = FigureRegionExportHelper.AccumulateLeftTop(pic, false);
                width = pic.Width;
                height = pic.Height;
                // A width or height at or below 0.5 pt counts as unreadable, which makes Poll
                // clear tracking.
                return width > 0.5f && height > 0.5f;
            }
            catch
            {
                return false;
            }
        }

        private static bool NearlyEqual(float a, float b)
        {
            return Math.Abs(a - b) < MoveEpsilonPt;
        }

        private static void ClearTrack()
        {
            _trackedPicId = 0;
        }
    }
}
