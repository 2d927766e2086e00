/*
 * Builds a sphere of star-shaped units on a slide and lays it out as one or two view copies.
 * GenerateOnSlide normalizes a copy of the options, builds a geodesic mesh with per-face samples,
 * and creates one perforated star template, which gets a 3D scene and is hidden. It duplicates the
 * template once per face, scales and places each copy, deletes the template, groups the copies,
 * and hands the group to LayoutViewInstances. The template variable and the staged list are shared
 * with a finally block that removes partial output when a step throws.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.Shape3D.Mesh;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.PorousSphere
{
    internal static class PorousSphereStitchService
    {
        private const int CameraOrthographicFront = 19;
        private const int CameraOrthographicTop = 11;
        private const int MsoTriStateFalse = 0;
        private const int MsoTriStateTrue = -1;
        /// <summary>
        /// Size the template's 3D scene is applied at, and the baseline that ScaleUnitToFace
        /// divides by.
        /// </summary>
        private const float TemplateSizePt = 100f;

        internal static IList<Shape> GenerateOnSlide(Slide slide, Application app, PorousSphereOptions opt)
        {
            if (slide == null) return Array.Empty<Shape>();

            // Works on a clone so that Normalize and the view fix below never alter the caller's
            // object; a null argument loads the saved style instead.
            opt = opt?.Clone() ?? PorousSphereStyleStore.LoadOrDefault();
            opt.Normalize();
            // With both views switched off, the front view is forced on so the run still produces
            // output.
            if (!opt.OutputFrontView && !opt.OutputTopView)
                opt.OutputFrontView = true;

            float slideCx, slideCy;
            try
            {
                slideCx = slide.Master.Width / 2f;
                slideCy = slide.Master.Height / 2f;
            }
            catch
            {
                // Reading the master size can fail through COM; the fallback centre assumes a 720
                // by 540 point slide.
                slideCx = 360f;
                slideCy = 270f;
            }

            var radius = opt.DiameterPt * 0.5f;
            Shape template = null;
            var staged = new List<Shape>();

            try
            {
                var mesh = GeodesicSphereMeshBuilder.Build(radius, opt.SubdivisionLevel);
                var samples = SphereFaceSampler.BuildFaceSamples(mesh, opt.UnitFillPercent);
                if (samples.Count == 0)
                    throw new InvalidOperationException("未能生成球面分面。");

                var geometry = PorousSphereVirtualGeometry.BuildImplicitSphere(
                    slideCx,
                    slideCy,
                    radius,
                    mesh);

                template = StarUnitBuilder.TryCreatePerforatedStarTemplate(app, slide, opt);
                if (template == null)
                    throw new InvalidOperationException("未能创建带孔五角星单元。");

                PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);
                PrepareUnitTemplateThreeD(template);
                TryHideTemplateOffScreen(template);
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

                foreach (var face in samples)
                {
                    var dup = PorousSphereUnitDuplicateHelper.TryDuplicateUnit(app, slide, template);
                    // A failed duplicate is skipped, so staged holds only units that exist on the
                    // slide.
                    if (dup == null) continue;

                    // The copy is first resized about its own centre, then PlaceUnit moves it onto
                    // the sphere for this face.
                    ScaleUnitToFace(dup, face.UnitSizePt);
                    PorousSphereStitchPlacement.PlaceUnit(dup, geometry, face);
                    TryShowShape(dup);
                    staged.Add(dup);
                }

                // Nulling the template marks success for the finally block. While template is
                // still non-null, an exception deletes the template and every staged unit. Once
                // template is null, the staged units stay on the slide.
                TryDeleteShape(template);
                template = null;

                if (staged.Count == 0)
                    throw new InvalidOperationException("未能放置任何拼接单元（请重试或降低分面级数）。");

                var group = Shape3DArrayPlacement.TryGroupShapesReturningGroup(slide, staged);
                // If grouping returns nothing, layout continues with the first staged unit alone.
                var source = group ?? staged[0];
                return LayoutViewInstances(slide, source, slideCx, slideCy, opt.DiameterPt, opt);
            }
            finally
            {
                TryDeleteShape(template);
                if (template != null)
                {
                    foreach (var shape in staged)
                        TryDeleteShape(shape);
                }
            }
        }

        private static void PrepareUnitTemplateThreeD(Shape template)
        {
            if (template == null) return;
            ShapeThreeDFormatHelper.ApplyStitchUnitOneClickScene(template, TemplateSizePt);
            Shape3DArrayPlacement.TryApplyThreeDRotationOnly(template, 0f, 0f, 0f);
            try { template.Rotation = 0f; } catch { }
        }

        private static void ScaleUnitToFace(Shape shape, float targetSizePt)
        {
            if (shape == null) return;

            try
            {
                // Units are square and sized from the template baseline, with a scale floor of
                // 0.15. A 40 pt face gives scale 0.4 and a 40 by 40 shape, while a 5 pt face still
                // gives 15 by 15; the shape keeps its previous centre.
                var scale = Math.Max(0.15f, targetSizePt / TemplateSizePt);
                var centerX = shape.Left + shape.Width * 0.5f;
                var centerY = shape.Top + shape.Height * 0.5f;
                var w = TemplateSizePt * scale;
                var h = TemplateSizePt * scale;
                shape.Width = w;
                shape.Height = h;
                shape.Left = centerX - w * 0.5f;
                shape.Top = centerY - h * 0.5f;
            }
            catch
            {
            }
        }

        private static IList<Shape> LayoutViewInstances(
            Slide slide,
            Shape source,
            float slideCx,
            float slideCy,
            float diameter,
            PorousSphereOptions opt)
        {
            var results = new List<Shape>(2);
            // With both views, the copies sit side by side, each centre (diameter + gap) / 2 from
            // the slide centre. A 220 pt diameter gives gap max(24, 61.6) = 61.6 and offsets of
            // ±140.8.
            var gap = Math.Max(24f, diameter * 0.28f);
            var wantsFront = opt.OutputFrontView;
            var wantsTop = opt.OutputTopView;

            if (wantsFront && wantsTop)
            {
                // The source keeps its current camera as the front view; only the duplicate
                // receives the top camera.
                var front = source;
                var top = TryDuplicateShape(slide, source);
                if (top == null)
                    throw new InvalidOperationException("未能复制顶视实例。");

                CenterAssembly(front, slideCx - (diameter + gap) * 0.5f, slideCy);
                CenterAssembly(top, slideCx + (diameter + gap) * 0.5f, slideCy);
                TrySetGroupPresetCameraOnly(top, CameraOrthographicTop);

                results.Add(front);
                results.Add(top);
                return results;
            }

            CenterAssembly(source, slideCx, slideCy);
            if (wantsTop && !wantsFront)
                TrySetGroupPresetCameraOnly(source, CameraOrthographicTop);
            results.Add(source);
            return results;
        }

        private static void TrySetGroupPresetCameraOnly(Shape shape, int camera)
        {
            if (shape == null) return;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                // Late binding lets the code try the SetPresetCamera method and fall back to
                // assigning PresetCamera; perspective is then set to zero, and any failure is
                // swallowed.
                dynamic td = shape.ThreeD;
                td.Visible = MsoTriStateTrue;
                try { td.SetPresetCamera(camera); }
                catch { td.PresetCamera = camera; }
                td.Perspective = 0f;
            }
            catch
            {
            }
        }

        private static void CenterAssembly(Shape shape, float centerX, float centerY)
        {
            if (shape == null) return;
            // Aligns by the helper's visual centre rather than the bounding box, shifting Left and
            // Top by the difference.
            Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out var cx, out var cy);
            try
            {
                shape.Left += centerX - cx;
                shape.Top += centerY - cy;
            }
            catch
            {
            }
        }

        private static Shape TryDuplicateShape(Slide slide, Shape source)
        {
            if (source == null) return null;
            try
            {
                dynamic oShape = (Shape)source;
                dynamic oDup = oShape.Duplicate();
                // Duplicate returns a shape range whose items are numbered from 1, so index 1 is
                // the new copy.
                return (Shape)oDup[1];
            }
            catch
            {
                return null;
            }
        }

        private static void TryHideTemplateOffScreen(Shape shape)
        {
            if (shape == null) return;
            try
            {
                dynamic oShape = (Shape)shape;
                oShape.Visible = MsoTriStateFalse;
            }
            catch
            {
            }
        }

        private static void TryShowShape(Shape shape)
        {
            if (shape == null) return;
            try
            {
                dynamic oShape = (Shape)shape;
                // Duplicates are made from the hidden template, so each one is set visible after
                // placement.
                oShape.Visible = MsoTriStateTrue;
            }
            catch
            {
            }
        }

        private static void TryDeleteShape(Shape shape)
        {
            // Ignores null and swallows Delete errors, which lets the finally block call it again
            // on a template that is already null.
            if (shape == null) return;
            try
            {
                shape.Delete();
            }
            catch
            {
            }
        }
    }
}
