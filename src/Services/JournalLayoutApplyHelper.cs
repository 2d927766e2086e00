/*
 * Scales a group of arrange target pictures in proportion so the group fits a journal's maximum
 * width in centimeters, then re-syncs the quick scale bars on the active slide.
 * FitSelectedPicturesToMaxWidthCm collects the selected target pictures and hands them to
 * FitTargetPicturesToMaxWidthCm. That method filters them, converts the width to points, and calls
 * FigureGroupWidthFit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services;

/// <summary>
/// 按期刊最大宽度约束子图宽度（等比）。
/// </summary>
internal static class JournalLayoutApplyHelper
{
    public static void FitTargetPicturesToMaxWidthCm(
        Application app,
        IReadOnlyList<Shape>? pictures,
        double maxWidthCm,
        double leftOutsetFromLabelPoints = 0)
    {
        // Missing input or a non-positive width returns silently, with no change to the slide.
        if (app == null || pictures == null || pictures.Count == 0)
        {
            return;
        }

        if (maxWidthCm <= 0)
        {
            return;
        }

        var targets = pictures.Where(ShapePictureHelper.IsArrangeTargetPicture).ToList();
        if (targets.Count == 0)
        {
            return;
        }

        var maxPoints = ImageArrangeService.CmToPoints(maxWidthCm);
        // The label outset in points is passed through unchanged to the group fitting.
        FigureGroupWidthFit.FitHorizontalGroupToMaxWidth(targets, maxPoints, leftOutsetFromLabelPoints);

        // Scale bars are re-synced only when an active slide exists, because they are tied to the
        // pictures that were just resized.
        if (app.ActiveWindow?.View?.Slide != null)
        {
            QuickScaleBarService.SyncQuickScaleBarsToPictures((Slide)app.ActiveWindow.View.Slide);
        }
    }

    public static void FitSelectedPicturesToMaxWidthCm(
        Application app,
        double maxWidthCm,
        double leftOutsetFromLabelPoints = 0)
    {
        if (app == null)
        {
            return;
        }

        if (maxWidthCm <= 0)
        {
            return;
        }

        var targets = ShapePictureHelper.CollectSelectedTargetPictures(app);
        if (targets == null || targets.Count == 0)
        {
            // Unlike the method above, an empty selection throws, and the message asks the user to
            // select the sub-figures first.
            throw new InvalidOperationException("请先框选要约束宽度的子图。");
        }

        FitTargetPicturesToMaxWidthCm(app, targets, maxWidthCm, leftOutsetFromLabelPoints);
    }
}
