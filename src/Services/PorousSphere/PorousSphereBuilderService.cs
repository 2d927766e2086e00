/*
 * Builds a porous disk on the current PowerPoint slide by cutting pore shapes out of a filled
 * circle. RunWithDialog checks for an open slide, collects options from a WPF dialog and saves
 * them. It then starts an undo entry, calls GenerateOnSlide and selects the result.
 * GenerateOnSlide either hands the whole job to the stitch service or builds the disk, duplicates
 * a hidden pore template at each computed placement and subtracts the pores through the merge
 * helper. It then styles and lays out one or two view instances. A finally block deletes any
 * intermediate shapes the method still owns.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI.Wpf;

namespace EVNERIA.Services.PorousSphere
{
    /// <summary>
    /// 多孔小球：底圆减去孔形（合并形状剪除），得到一个多孔球整体。
    /// </summary>
    internal static class PorousSphereBuilderService
    {
        /// <summary>
        /// Raw integers are passed through late-bound dynamic calls, so these constants stand in
        /// for the Office enum members.
        /// </summary>
        private const int MsoShapeOval = 9;
        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;
        private const int MsoTriStateTrue = -1;
        private const int MsoTriStateFalse = 0;

        /// <summary>
        /// Throws when there is no application or no slide in the active window. Cancelling the
        /// dialog returns before anything is saved or created.
        /// </summary>
        public static void RunWithDialog(Application app)
        {
            if (app == null)
            {
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            }

            var dw = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (dw == null || dw.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            var load = PorousSphereStyleStore.LoadOrDefault();
            // The WPF host must exist before the options window is constructed and shown.
            WpfApplicationHost.Ensure();
            var dlg = new PorousSphereOptionsWindow(load, app);
            var dr = WpfWindowHelper.ShowDialog(dlg, app, null);
            if (dr != true)
            {
                return;
            }

            var opt = dlg.UserOptions;
            // Options are saved only after the dialog is confirmed, so that the next run starts
            // from these values.
            PorousSphereStyleStore.Save(opt);
            // Starts a new undo entry before any shape is added, so the shape creation that
            // follows is separate from earlier edits.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var created = GenerateOnSlide((Slide)dw.View.Slide, app, opt);
            if (created != null && created.Count > 0)
            {
                TrySelectShapes((Slide)dw.View.Slide, created);
            }

        }

        /// <summary>
        /// Returns the shapes left on the slide, or an empty array when the slide is null. Any
        /// failure along the way is raised as an InvalidOperationException with a user-facing
        /// message.
        /// </summary>
        internal static IList<Shape> GenerateOnSlide(Slide slide, Application app, PorousSphereOptions opt)
        {
            if (slide == null)
            {
                return Array.Empty<Shape>();
            }

            // Normalize and the view default below act on what Clone returns rather than on the
            // caller's object. A null argument falls back to the stored or default style.
            opt = opt?.Clone() ?? PorousSphereStyleStore.LoadOrDefault();
            opt.Normalize();

            // Stitch mode returns here, before the output-view default is applied, so that rule
            // only covers the disk-subtraction path.
            if (opt.BuildMode == PorousSphereBuildMode.SphereStitch)
            {
                return PorousSphereStitchService.GenerateOnSlide(slide, app, opt);
            }

            // At least one view is always produced; if neither view is requested, the front view
            // is used.
            if (!opt.OutputFrontView && !opt.OutputTopView)
            {
                opt.OutputFrontView = true;
            }

            float cx;
            float cy;
            try
            {
                cx = slide.Master.Width / 2f;
                cy = slide.Master.Height / 2f;
            }
            catch
            {
                // When reading the master size throws, the disk is centred at (360, 270), the
                // middle of a 720 by 540 point slide.
                cx = 360f;
                cy = 270f;
            }

            var d = opt.DiameterPt;
            // The disk's bounding square is centred on the slide, e.g. d = 200 on a 720 by 540
            // slide gives left 260 and top 170.
            var left = cx - d * 0.5f;
            var top = cy - d * 0.5f;
            var created = new List<Shape>();
            Shape disk = null;
            Shape template = null;
            Shape merged = null;

            try
            {
                disk = TryAddFilledOval(slide, left, top, d, d, opt.FillOleRgb, opt.FillTransparencyPercent);
                if (disk == null)
                {
                    throw new InvalidOperationException("未能创建底圆。");
                }

                var placements = PorousSphereGeometry.BuildPlacements(cx, cy, d, opt);
                if (placements.Count == 0)
                {
                    throw new InvalidOperationException("未能生成有效孔位，请减小孔数或孔径。");
                }

                // The template's nominal size is a percentage of the disk diameter, e.g. d = 200
                // and 10 percent gives 20 points. Each duplicate is resized to its own placement
                // size.
                template = TryCreateBlobPore(slide, d * (opt.PoreSizePercent / 100f), opt.FillOleRgb);
                if (template == null)
                {
                    throw new InvalidOperationException("未能创建孔形模板。");
                }

                try
                {
                    // The template is hidden so that it never shows as a stray shape.
                    // TryDuplicatePore makes each copy visible again.
                    dynamic templateDyn = template;
                    templateDyn.Visible = MsoTriStateFalse;
                }
                catch
                {
                    // ignore
                }

                foreach (var p in placements)
                {
                    // A placement whose duplicate fails is skipped. The method only fails when no
                    // pore at all could be made.
                    var pore = TryDuplicatePore(slide, template, p);
                    if (pore != null)
                    {
                        created.Add(pore);
                    }
                }

                // The template has been copied by this point and is not part of the subtraction,
                // so it is removed at once.
                TryDeleteShape(template);
                template = null;

                if (created.Count == 0)
                {
                    throw new InvalidOperationException("未能复制孔形。");
                }

                merged = PorousSphereMergeHelper.TrySubtractHoles(
                    app,
                    slide,
                    disk,
                    created,
                    out var subtractDiagnostic);
                // From this call on, the disk and pore shapes are left to the merge helper.
                // Clearing the local references keeps the finally block from deleting them whether
                // or not the merge succeeded.
                disk = null;
                created.Clear();
                if (merged == null)
                {
                    throw new InvalidOperationException(
                        string.IsNullOrEmpty(subtractDiagnostic)
                            ? "合并形状剪除失败，请减少孔数或缩小孔径后重试。"
                            : "合并形状剪除失败：" + subtractDiagnostic);
                }

                // The fill is applied again because the merged freeform is a new shape that need
                // not keep the disk's formatting.
                ApplyDiskFill(merged, opt.FillOleRgb, opt.FillTransparencyPercent);

                // A merge that returns a shape but cut no holes is treated as a failure.
                if (!ShapeThreeDFormatHelper.TryIsPerforatedFreeformDisk(merged))
                {
                    throw new InvalidOperationException(
                        "合并剪除未生效（结果仍为实心圆）。请减少孔数或缩小孔径后重试。");
                }

                if (opt.ApplyThreeDSphere)
                {
                    ShapeThreeDFormatHelper.ApplyPorousSphereThreeD(merged, 0d, 45d, 0.45);
                }

                return LayoutViewInstances(slide, merged, cx, cy, d, opt);
            }
            finally
            {
                // The template is normally null by now. When merged is still null, the disk and
                // any pores not yet handed to the merge helper are deleted, so a failed run leaves
                // nothing behind.
                TryDeleteShape(template);
                if (merged == null)
                {
                    TryDeleteShape(disk);
                    foreach (var s in created)
                    {
                        TryDeleteShape(s);
                    }
                }
            }
        }

        /// <summary>
        /// Returns one shape, or two when both views are requested; the second one is a duplicate
        /// of the merged shape.
        /// </summary>
        private static IList<Shape> LayoutViewInstances(
            Slide slide,
            Shape source,
            float slideCx,
            float slideCy,
            float diameter,
            PorousSphereOptions opt)
        {
            var shapes = new List<Shape>(2);
            // The gap between two instances is 28 percent of the diameter, with a floor of 24
            // points. For d = 100, the gap is 28 and the centres lie 64 points on either side of
            // the slide centre; for d = 50 the floor of 24 applies.
            var gap = Math.Max(24f, diameter * 0.28f);
            var front = opt.OutputFrontView;
            var top = opt.OutputTopView;

            // With both views, the source becomes the front instance on the left and its duplicate
            // becomes the top instance on the right. A failed duplicate throws, which stops
            // generation.
            if (front && top)
            {
                var front0 = source;
                var top0 = TryDuplicateShape(slide, source)
                           ?? throw new InvalidOperationException("未能复制顶视实例。");
                CenterShape(front0, slideCx - (diameter + gap) * 0.5f, slideCy);
                CenterShape(top0, slideCx + (diameter + gap) * 0.5f, slideCy);
                if (opt.ApplyThreeDSphere)
                {
                    ShapeThreeDFormatHelper.ApplyPorousSphereFrontView(front0);
                    ShapeThreeDFormatHelper.ApplyPorousSphereTopView(top0);
                }

                shapes.Add(front0);
                shapes.Add(top0);
            }
            else
            {
                // With a single view, the source stays centred and gets front styling in
                // preference to top styling when 3D is enabled.
                CenterShape(source, slideCx, slideCy);
                if (front && opt.ApplyThreeDSphere)
                {
                    ShapeThreeDFormatHelper.ApplyPorousSphereFrontView(source);
                }
                else if (top && opt.ApplyThreeDSphere)
                {
                    ShapeThreeDFormatHelper.ApplyPorousSphereTopView(source);
                }

                shapes.Add(source);
            }

            return shapes;
        }

        private static Shape TryDuplicateShape(Slide slide, Shape source)
        {
            if (source == null)
            {
                return null;
            }

            try
            {
                dynamic srcDyn = source;
                dynamic range = srcDyn.Duplicate();
                // Duplicate returns a shape range, and index 1 is its first and only shape. Any
                // COM error gives null.
                return (Shape)range[1];
            }
            catch
            {
                return null;
            }
        }

        private static void CenterShape(Shape shape, float centerX, float centerY)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                // Centring uses the shape's current width and height, so it must run after any
                // resizing. Errors are swallowed and the shape keeps its position.
                shape.Left = centerX - shape.Width * 0.5f;
                shape.Top = centerY - shape.Height * 0.5f;
            }
            catch
            {
                // ignore
            }
        }

        private static void TrySelectShapes(Slide slide, IList<Shape> shapes)
        {
            if (slide == null || shapes == null || shapes.Count == 0)
            {
                return;
            }

            if (shapes.Count == 1)
            {
                ShapeThreeDFormatHelper.TrySelectShape(shapes[0]);
                return;
            }

            try
            {
                // Shapes.Range takes an array of names, so the names are collected first. If the
                // range call or the selection fails, only the first shape is selected.
                var names = new object[shapes.Count];
                for (var i = 0; i < shapes.Count; i++)
                {
                    names[i] = shapes[i].Name;
                }

                dynamic range = slide.Shapes.Range(names);
                range.Select();
            }
            catch
            {
                ShapeThreeDFormatHelper.TrySelectShape(shapes[0]);
            }
        }

        /// <summary>
        /// Returns null instead of throwing, and GenerateOnSlide turns that into its own error.
        /// </summary>
        private static Shape TryAddFilledOval(Slide slide, float left, float top, float width, float height, int fillRgb, float transparencyPercent)
        {
            try
            {
                dynamic shapesColl = slide.Shapes;
                var shape = (Shape)shapesColl.AddShape(MsoShapeOval, left, top, width, height);
                ApplyDiskFill(shape, fillRgb, transparencyPercent);
                return shape;
            }
            catch
            {
                return null;
            }
        }

        private static void ApplyDiskFill(Shape shape, int fillRgb, float transparencyPercent)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                dynamic s = shape;
                s.Fill.Visible = MsoTriStateTrue;
                s.Fill.Solid();
                s.Fill.ForeColor.RGB = fillRgb;
                // The percentage is turned into a fraction and clamped to 0 to 0.6, e.g. 75 gives
                // 0.6 and -5 gives 0.
                s.Fill.Transparency = Math.Max(0f, Math.Min(0.6f, transparencyPercent / 100f));
                s.Line.Visible = MsoTriStateFalse;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Traces the unit blob outline scaled by half the size, with a minimum half-side of 4
        /// points, e.g. sizePt 20 gives 10. Fewer than three points cannot form a closed area, so
        /// null is returned.
        /// </summary>
        private static Shape TryCreateBlobPore(Slide slide, float sizePt, int fillRgb)
        {
            var halfSide = Math.Max(4f, sizePt * 0.5f);
            var unitPoints = PorousSphereGeometry.GetBlobUnitPoints();
            if (unitPoints.Count < 3)
            {
                return null;
            }

            try
            {
                dynamic shapesColl = slide.Shapes;
                var p0 = unitPoints[0];
                dynamic template = shapesColl.BuildFreeform(
                    MsoEditingCorner,
                    -8000f + p0.Item1 * halfSide,
                    -8000f + p0.Item2 * halfSide);

                for (var i = 1; i < unitPoints.Count; i++)
                {
                    var p = unitPoints[i];
                    template.AddNodes(MsoSegmentLine, 1, -8000f + p.Item1 * halfSide, -8000f + p.Item2 * halfSide);
                }

                // The first point is added again so that the freeform closes on its starting node.
                template.AddNodes(MsoSegmentLine, 1, -8000f + p0.Item1 * halfSide, -8000f + p0.Item2 * halfSide);

                var shape = (Shape)template.ConvertToShape();
                ApplyDiskFill(shape, fillRgb, 0f);
                return shape;
            }
            catch
            {
                return null;
            }
        }

        private static Shape TryDuplicatePore(Slide slide, Shape template, PorousSpherePlacement placement)
        {
            if (template == null || placement == null)
            {
                return null;
            }

            try
            {
                dynamic templateDyn = template;
                var shape = (Shape)templateDyn.Duplicate()[1];
                // Each pore is at least 4 points wide and 0.92 times as tall as it is wide,
                // centred on the placement. For example, SizePt 20 gives 20 by 18.4, with left =
                // CenterX - 10 and top = CenterY - 9.2. The rotation is set after sizing.
                var d = Math.Max(4f, placement.SizePt);
                var vertScale = d * 0.92f;
                shape.Left = placement.CenterX - d * 0.5f;
                shape.Top = placement.CenterY - vertScale * 0.5f;
                shape.Width = d;
                shape.Height = vertScale;
                shape.Rotation = placement.RotationDeg;
                try
                {
                    dynamic shapeDyn = shape;
                    shapeDyn.Visible = MsoTriStateTrue;
                }
                catch
                {
                    // ignore
                }

                return shape;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletion errors are swallowed so that cleanup in finally blocks never hides the original
        /// exception.
        /// </summary>
        private static void TryDeleteShape(Shape shape)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                shape.Delete();
            }
            catch
            {
                // ignore
            }
        }
    }
}
