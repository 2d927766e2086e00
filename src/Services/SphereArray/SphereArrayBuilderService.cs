/*
 * Builds a grouped array of 3D-shaded spheres on the current PowerPoint slide. RunWithDialog
 * checks that a slide is open, shows the options dialog seeded from the stored style, saves the
 * normalized choice and passes it to GenerateOnSlide. GenerateOnSlide gets slots from the geometry
 * layer, adds one oval per slot with fill, sphere shading, depth and material, then groups the
 * spheres that were created. A failure on a single sphere or grouping attempt is swallowed, so the
 * result may hold fewer spheres than slots or be one ungrouped shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;
using EVNERIA.UI.Wpf;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.SphereArray
{
    internal static class SphereArrayBuilderService
    {
        /// <summary>
        /// Numeric AutoShape type for an oval, passed to AddShape through a dynamic call.
        /// </summary>
        private const int MsoShapeOval = 9;
        /// <summary>
        /// Numeric shape type for a group, compared against Type after each grouping attempt.
        /// </summary>
        private const int MsoShapeGroup = 6;

        public static void RunWithDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null)
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");

            var window = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (window == null || window.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");

            SphereArrayOptions saved = SphereArrayStyleStore.LoadOrDefault();

            WpfApplicationHost.Ensure();
            WpfWindowHelper.EnsureDialogResources();
            SphereArrayOptionsWindow dlg;
            // If building the dialog throws a null reference or XAML parse error, the stored
            // config is deleted and the dialog is rebuilt once from defaults; a second failure
            // propagates.
            try
            {
                dlg = new SphereArrayOptionsWindow(saved, app);
            }
            catch (Exception ex) when (ex is NullReferenceException || ex is System.Windows.Markup.XamlParseException)
            {
                SphereArrayStyleStore.DeleteConfigFile();
                dlg = new SphereArrayOptionsWindow(SphereArrayStyleStore.LoadOrDefault(), app);
            }

            // Any result other than true, such as cancel or close, returns before anything is
            // saved or drawn.
            if (WpfWindowHelper.ShowDialog(dlg, app, null) != true)
                return;

            // A null UserOptions falls back to the stored or default options.
            SphereArrayOptions opt = dlg.UserOptions ?? SphereArrayStyleStore.LoadOrDefault();
            opt.Normalize();
            SphereArrayStyleStore.Save(opt);

            // Called before any shape is added to the slide.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // View.Slide was checked for null above, so this cast runs on an open slide.
            var slide = (Microsoft.Office.Interop.PowerPoint.Slide)window.View.Slide;

            var generated = GenerateOnSlide(slide, opt);
            if (generated != null)
                ShapeThreeDFormatHelper.TrySelectShape(generated);
        }

        internal static Shape GenerateOnSlide(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            SphereArrayOptions options)
        {
            if (slide == null || options == null)
                return null;

            // Normalization works on the result of Clone rather than on the caller's instance.
            options = options.Clone();
            options.Normalize();

            float slideHalfW;
            float slideHalfH;
            try
            {
                slideHalfW = slide.Master.Width / 2f;
                slideHalfH = slide.Master.Height / 2f;
            }
            catch
            {
                // Fallback half-sizes for a 720 by 540 pt slide, used when the master dimensions
                // cannot be read.
                slideHalfW = 360f;
                slideHalfH = 270f;
            }

            List<SphereArraySlot> slots = SphereArrayGeometry.BuildSlots(options, slideHalfW, slideHalfH);
            if (slots.Count == 0)
                return null;

            var shapes = new List<Shape>(slots.Count);
            foreach (SphereArraySlot slot in slots)
            {
                // Failed spheres are skipped, so 10 slots with one failure give 9 shapes.
                Shape s = TryAddSphere(slide, slot, options);
                if (s != null)
                    shapes.Add(s);
            }

            if (shapes.Count == 0)
                return null;

            return GroupShapes(slide, shapes, options);
        }

        private static Shape TryAddSphere(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            SphereArraySlot slot,
            SphereArrayOptions options)
        {
            try
            {
                float diameter = slot.DiameterPt;
                // The centre is turned into a bounding box: centre X 360 with diameter 40 gives
                // left 340.
                float left = slot.CenterX - diameter * 0.5f;
                float top = slot.CenterY - diameter * 0.5f;

                dynamic slideObj = slide;
                Shape shape = (Shape)slideObj.Shapes.AddShape(MsoShapeOval, left, top, diameter, diameter);
                dynamic shapeObj = shape;
                // -1 and 0 are the Office true and false values: the fill is visible and the
                // outline is hidden.
                shapeObj.Fill.Visible = -1;
                shapeObj.Fill.ForeColor.RGB = slot.FillOleRgb;
                shapeObj.Line.Visible = 0;

                ShapeThreeDFormatHelper.ApplySphere(shape, 0, 45, 0.45, false);
                // Re-centres the shape on its slot centre after the 3D formatting is applied.
                Shape3DLocalRotationHelper.LockVisualCenter(shape, slot.CenterX, slot.CenterY);
                ApplyLayerDepth(shape, slot.DepthZ);
                ApplyMaterialPreset(shape, options.ResolveMaterialPresetIndex());
                return shape;
            }
            catch
            {
                // Any failure returns null, but a shape already added by AddShape stays on the
                // slide.
                return null;
            }
        }

        private static void ApplyLayerDepth(Shape shape, float depthZ)
        {
            // Depths smaller than 0.001 in magnitude are treated as flat and skipped.
            if (shape == null || Math.Abs(depthZ) < 0.001f)
                return;

            try
            {
                float cx, cy;
                // The visual centre is captured before Z changes and restored afterwards, so the
                // depth shift does not move where the sphere appears.
                Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out cx, out cy);

                float baseZ = Shape3DArrayPlacement.ReadZ(shape);
                // Depth is added to the current Z: base 0 with depthZ -20 gives absolute Z -20.
                Shape3DArrayPlacement.TrySetAbsoluteZ(shape, baseZ + depthZ);
                Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, cx, cy);
            }
            catch
            {
            }
        }

        private static void ApplyMaterialPreset(Shape shape, int presetIndex)
        {
            // An index outside the recipe table, such as -1, leaves the material unchanged.
            if (shape == null || presetIndex < 0 || presetIndex >= Shape3DMaterialService.Recipes.Length)
                return;

            Shape3DMaterialRecipe recipe = Shape3DMaterialService.Recipes[presetIndex];
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic t = shape.ThreeD;
                t.PresetMaterial = recipe.Material;
                try
                {
                    // The SetPresetLighting method is tried first; if it throws, the
                    // PresetLighting property is set instead.
                    t.SetPresetLighting(recipe.Lighting);
                }
                catch
                {
                    t.PresetLighting = recipe.Lighting;
                }
            }
            catch
            {
            }
        }

        private static Shape GroupShapes(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            List<Shape> shapes,
            SphereArrayOptions options)
        {
            // A single sphere is returned ungrouped and gets no group scene.
            if (shapes.Count == 1)
                return shapes[0];

            // Grouping by names is tried first. The numeric-position range is the fallback, and each
            // result counts only if it reports the group type.
            Shape namedGroup = TryGroupByNames(slide, shapes);
            if (namedGroup != null)
            {
                ApplyGroupScene(namedGroup, options);
                return namedGroup;
            }

            try
            {
                // Fallback: the spheres' z-order positions select the same shapes as a numeric
                // range.
                float[] positions = new float[shapes.Count];
                for (int i = 0; i < shapes.Count; i++)
                    positions[i] = shapes[i].ZOrderPosition;

                dynamic grpObj = ((dynamic)slide).Shapes.Range(positions).Group();
                Shape group = (Shape)grpObj;
                if ((int)((dynamic)group).Type == MsoShapeGroup)
                {
                    ApplyGroupScene(group, options);
                    return group;
                }
            }
            catch
            {
            }

            // If both attempts fail, the first sphere is returned and the rest stay ungrouped on
            // the slide.
            return shapes[0];
        }

        private static Shape TryGroupByNames(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IList<Shape> shapes)
        {
            try
            {
                // Names are boxed to object so the dynamic Range call receives an object array.
                var names = shapes.Select(s => (object)s.Name).ToArray();
                dynamic range = ((dynamic)slide).Shapes.Range(names);
                Shape group = (Shape)range.Group();
                return (int)((dynamic)group).Type == MsoShapeGroup ? group : null;
            }
            catch
            {
                return null;
            }
        }

        private static void ApplyGroupScene(Shape group, SphereArrayOptions options)
        {
            // Reached only for results confirmed as groups.
            SphereArrayViewApply.ApplyGenerationView(group, options);
        }
    }
}
