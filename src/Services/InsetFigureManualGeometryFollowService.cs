/*
 * Moves the inset figures that follow a main picture when that picture is dragged or resized. Poll
 * tracks a single selected, non-inset arrange-target picture. Its first pass on that picture only
 * records the box as a baseline. Later passes that find the box changed beyond ProximityEpsilonPt
 * call SyncInsetFiguresFollowingOneMain with the old baseline, then adopt the new box. Any other
 * selection, or a failed read, clears the tracked id.
 */
using System;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 轮询触发下的手动几何跟随：单选的可拼版主图外包位置或尺寸变化时，同步跟随该主图的插图。
    /// </summary>
    internal static class InsetFigureManualGeometryFollowService
    {
        private const float ProximityEpsilonPt = 0.35f;

        /// <summary>
        /// Null means nothing is tracked. The value left in _trackedMainBBox is then ignored, and
        /// the next Poll that starts tracking overwrites it.
        /// </summary>
        private static int? _trackedMainPictureId;

        private static InsetFigureArrangeCompanionService.MainSlideBBox _trackedMainBBox;

        /// <summary>
        /// This method only ever clears tracking; starting to track is left to Poll.
        /// </summary>
        internal static void HandleWindowSelectionChanged(PowerPoint.Application app)
        {
            PowerPoint.Slide sl;
            PowerPoint.Shape mainPic;
            if (!TryPeekSingleArrangeMainOnActiveSlide(app, out sl, out mainPic))
            {
                ClearTrack();
            }
        }

        internal static void HandleAfterShapeSizeChange(PowerPoint.Shape shp)
        {
            if (shp == null)
            {
                return;
            }

            PowerPoint.Slide slide = ShapePictureHelper.TryGetSlideFromShape(shp);
            if (slide == null)
            {
                return;
            }

            // Acts only on the picture Poll already tracks, so a size event that arrives before
            // Poll's first pass on that picture is ignored.
            if (!_trackedMainPictureId.HasValue ||
                !ShapePictureHelper.IsArrangeTargetPicture(shp) ||
                shp.Id != _trackedMainPictureId.Value)
            {
                return;
            }

            InsetFigureArrangeCompanionService.MainSlideBBox cur;
            if (!InsetFigureArrangeCompanionService.TryGetMainSlideBBoxNonRotating(shp, out cur))
            {
                return;
            }

            // The previous baseline is passed rather than cur. Afterwards the baseline becomes cur
            // even when the change was within tolerance, whereas Poll keeps the old baseline in
            // that case.
            if (!InsetFigureArrangeCompanionService.MainSlideBBoxNearlyEqual(cur, _trackedMainBBox, ProximityEpsilonPt))
            {
                InsetFigureArrangeCompanionService.SyncInsetFiguresFollowingOneMain(slide, shp, _trackedMainBBox);
            }

            _trackedMainBBox = cur;
        }

        internal static void Poll(PowerPoint.Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                ClearTrack();
                return;
            }

            // The as cast yields null when the view does not hold a Slide, and that is handled
            // like having no slide.
            PowerPoint.Slide slide = app.ActiveWindow.View.Slide as PowerPoint.Slide;
            if (slide == null)
            {
                ClearTrack();
                return;
            }

            PowerPoint.Selection sel = null;
            try
            {
                sel = app.ActiveWindow.Selection;
            }
            catch
            {
                ClearTrack();
                return;
            }

            if (sel == null ||
                sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes ||
                sel.ShapeRange.Count != 1)
            {
                ClearTrack();
                return;
            }

            PowerPoint.Shape shp;
            try
            {
                // ShapeRange is indexed from 1, so this reads the only selected shape.
                shp = sel.ShapeRange[1];
            }
            catch
            {
                ClearTrack();
                return;
            }

            // Inset pictures are excluded, so a selected inset never becomes the tracked main
            // picture.
            if (!ShapePictureHelper.IsArrangeTargetPicture(shp) ||
                InsetFigureTags.IsInsetPicture(shp))
            {
                ClearTrack();
                return;
            }

            InsetFigureArrangeCompanionService.MainSlideBBox cur;
            if (!InsetFigureArrangeCompanionService.TryGetMainSlideBBoxNonRotating(shp, out cur))
            {
                ClearTrack();
                return;
            }

            int id = shp.Id;
            // A newly selected picture only sets the baseline, and nothing syncs until a later
            // pass sees it move. For example, left 50 then 60 syncs with baseline 50 and stores
            // 60. Left 50 then 50.2 is within tolerance and keeps 50.
            if (!_trackedMainPictureId.HasValue || _trackedMainPictureId.Value != id)
            {
                _trackedMainPictureId = id;
                _trackedMainBBox = cur;
                return;
            }

            if (InsetFigureArrangeCompanionService.MainSlideBBoxNearlyEqual(cur, _trackedMainBBox, ProximityEpsilonPt))
            {
                return;
            }

            InsetFigureArrangeCompanionService.SyncInsetFiguresFollowingOneMain(slide, shp, _trackedMainBBox);
            _trackedMainBBox = cur;
        }

        /// <summary>判断当前页选区是否为单个可拼版主图（非插图）。</summary>
        private static bool TryPeekSingleArrangeMainOnActiveSlide(PowerPoint.Application app, out PowerPoint.Slide slide,
            out PowerPoint.Shape picture)
        {
            // Every COM read sits inside the try, so any exception counts as "not a single arrange
            // main". slide may already be set when false is returned.
            slide = null;
            picture = null;
            try
            {
                if (app == null || app.ActiveWindow?.View?.Slide == null)
                {
                    return false;
                }

                slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
                PowerPoint.Selection sel = app.ActiveWindow.Selection;
                if (sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count != 1)
                {
                    return false;
                }

                PowerPoint.Shape shp = sel.ShapeRange[1];
                if (!ShapePictureHelper.IsArrangeTargetPicture(shp) || InsetFigureTags.IsInsetPicture(shp))
                {
                    return false;
                }

                picture = shp;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void ClearTrack()
        {
            _trackedMainPictureId = null;
        }
    }
}
