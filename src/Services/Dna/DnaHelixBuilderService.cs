/*
 * Builds a double-helix model out of 3D capsule rods on the slide in the current PowerPoint
 * window, and can also render it to a picture. RunWithDialog needs a window with a slide. It shows
 * the options dialog seeded from the saved style, saves the chosen options and calls
 * GenerateOnSlide. GenerateOnSlide takes the strand and rung points from DnaHelixGeometry and adds
 * rods through AppendStrandChain, AppendRungs and TryAddRod, then optionally groups and prepares
 * them for 3D. The `model` list filled by GenerateOnSlide decides what RunWithDialog selects for
 * the offline render. In render-only mode it also decides what TryOfflineRenderSelection deletes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.Shape3D.Offline;
using EVNERIA.UI;

namespace EVNERIA.Services.Dna
{
    /// <summary>生成 DNA 双螺旋棍组模型（v1）。</summary>
    internal static class DnaHelixBuilderService
    {
        /// <summary>
        /// Throws InvalidOperationException when there is no application, no slide in view, or no
        /// shape was produced. It returns without changes when the dialog is not closed with OK.
        /// </summary>
        public static void RunWithDialog(Application app)
        {
            if (app == null)
            {
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            }

            var window = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (window == null || window.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            DnaHelixOptions options;
            // The dialog starts from the saved style, or defaults if none can be read. UserOptions
            // is read inside the using block, before the dialog is disposed.
            using (var dlg = new DnaHelixOptionsForm(DnaHelixStyleStore.LoadOrDefault()))
            {
                if (OfficeModalHelper.ShowDialog(dlg, null) != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                options = dlg.UserOptions;
            }

            // Saving happens only after OK, so a cancelled dialog leaves the stored style as it
            // was. It also happens before generation, so the choice is kept even if generation
            // throws.
            DnaHelixStyleStore.Save(options);
            // Called before the first shape is added to the slide.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var model = new List<Shape>();
            // `group` is the group, the single rod, or the first rod when several rods stay
            // ungrouped; `model` gets the whole set.
            Shape group = GenerateOnSlide(window.View.Slide, options, model);
            if (group == null)
            {
                throw new InvalidOperationException("DNA 生成失败：未产出有效形状。");
            }

            // The offline render works on the current selection, so the whole model (the group, or
            // every rod when they stay ungrouped) must be selected first.
            try
            {
                // Shapes.Range takes an array of shape names, so each model shape is selected by
                // its name through a late-bound call.
                var names = new object[model.Count];
                for (int i = 0; i < model.Count; i++)
                {
                    names[i] = model[i].Name;
                }

                ((dynamic)window.View.Slide).Shapes.Range(names).Select();
            }
            catch
            {
                // If selecting by names fails, only the returned shape is selected, which for
                // ungrouped rods is just the first rod.
                ShapeThreeDFormatHelper.TrySelectShape(group);
            }

            // Both render modes go on to the render; EditableShapes ends here with the model
            // selected.
            if (options.OutputMode != DnaHelixOutputMode.EditableShapes)
            {
                TryOfflineRenderSelection(app, options, model);
            }
        }

        /// <summary>
        /// A render failure is reported and leaves the editable model in place; the model is
        /// deleted only after the picture was inserted and the mode asks for the render alone.
        /// </summary>
        private static void TryOfflineRenderSelection(Application app, DnaHelixOptions opt, List<Shape> model)
        {
            // Every render setting is fixed here except the engine and the inserted width, which
            // come from the options.
            var render = new OfflineRenderOptions
            {
                SelectionOnly = true,
                Quality = OfflineRenderQuality.High,
                Engine = opt.UsePathTrace ? OfflineRenderEngine.PathTrace : OfflineRenderEngine.Photoreal,
                Lighting = OfflineRenderLighting.Studio,
                Material = OfflineRenderMaterial.SoftMetal,
                Camera = OfflineRenderCamera.Iso,
                Layout = OfflineRenderLayout.Single,
                WhiteBackground = true,
                GroundShadow = true,
                ShadowLayers = 3,
                Framing = 1.2f,
                Exposure = 1.08f,
                Vignette = 0.12f,
                Gloss = 0.58f,
                Metalness = 0.55f,
                InsertWidthCm = opt.RenderWidthCm,
                MaxShapes = 1200
            };
            render.Normalize();

            try
            {
                WpfApplicationHost.Ensure();
                OfflineRenderService.RenderAndInsert(app, render);
            }
            catch (Exception ex)
            {
                // The early return keeps the rods on the slide even in render-only mode, so the
                // user can render them later.
                System.Windows.Forms.MessageBox.Show(
                    "DNA 棍组已生成，但离线渲染失败：\n" + ex.Message + "\n可稍后选中该组，用「离线渲染」手动出图。",
                    "FireLorvara",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Reached only when RenderAndInsert returned without throwing.
            if (opt.OutputMode == DnaHelixOutputMode.OfflineRenderOnly)
            {
                foreach (Shape shape in model)
                {
                    // Each delete is guarded on its own, so one failure does not stop the rest.
                    // When the rods were grouped, `model` holds only the group, and deleting it
                    // removes all rods.
                    try
                    {
                        shape.Delete();
                    }
                    catch
                    {
                        // 忽略
                    }
                }
            }
        }

        /// <summary>
        /// Works on a normalised clone, so the caller's options are never changed; a null opt falls
        /// back to the saved style. When given, created receives the whole model: the group, or
        /// every rod when they stay ungrouped.
        /// </summary>
        internal static Shape GenerateOnSlide(Slide slide, DnaHelixOptions opt, List<Shape> created = null)
        {
            // RunWithDialog treats the null result as a failure and throws.
            if (slide == null)
            {
                return null;
            }

            opt = opt?.Clone() ?? DnaHelixStyleStore.LoadOrDefault();
            // Clamping the clone keeps every value passed to the geometry inside the ranges set in
            // DnaHelixOptions.Normalize.
            opt.Normalize();

            float halfW;
            float halfH;
            try
            {
                // Half the master's width and height become the helix centre in x and y. If the
                // size can't be read, a 720 × 540 pt slide is assumed.
                halfW = slide.Master.Width / 2f;
                halfH = slide.Master.Height / 2f;
            }
            catch
            {
                halfW = 360f;
                halfH = 270f;
            }

            DnaHelixSample sample = DnaHelixGeometry.BuildSample(halfW, halfH, opt);
            // Only the rung indices are kept, so backbone rods join rung points rather than every
            // sampled point. With defaults there are 72 segments and step 4, giving indices 0, 4,
            // … 72. That is 19 points per strand, hence 18 backbone rods per strand plus 19 rungs.
            List<(float x, float y, float z)> pts1 = DnaHelixGeometry.ExtractStrandAtIndices(sample.Strand1, sample.RungIndices);
            List<(float x, float y, float z)> pts2 = DnaHelixGeometry.ExtractStrandAtIndices(sample.Strand2, sample.RungIndices);
            var shapes = new List<Shape>();

            // Rods are appended strand 1 first, then strand 2, then the rungs; this is the order
            // that grouping receives.
            AppendStrandChain(slide, pts1, opt.BackboneRodPt, opt.Strand1OleRgb, shapes);
            AppendStrandChain(slide, pts2, opt.BackboneRodPt, opt.Strand2OleRgb, shapes);
            AppendRungs(slide, pts1, pts2, opt, shapes);

            if (shapes.Count == 0)
            {
                return null;
            }

            Shape group = null;
            // Grouping needs at least two shapes.
            if (opt.GroupAfter && shapes.Count >= 2)
            {
                group = Shape3DArrayPlacement.TryGroupShapesReturningGroup(slide, shapes);
            }

            // With grouping off or failed and more than one shape, group stays null, so the 3D
            // preparation steps are skipped and the first rod is returned; created gets every rod.
            if (group == null && shapes.Count == 1)
            {
                group = shapes[0];
            }

            if (group != null)
            {
                // The 3D preparation, layer reordering and isometric view run only on a group or
                // on a lone rod.
                Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(group);
                if (opt.ReorderLayers)
                {
                    Shape3DEditService.ReorderLatheGroupLayers(group, 1f);
                }

                if (opt.ApplyIsometricView)
                {
                    Shape3DRotationService.TryApplyStandardView(group, Shape3DStandardView.IsometricLeftDown);
                }
            }

            created?.AddRange(group != null ? new List<Shape> { group } : shapes);
            return group ?? shapes[0];
        }

        private static void AppendStrandChain(
            Slide slide,
            IList<(float x, float y, float z)> strand,
            float diameter,
            int rgb,
            List<Shape> sink)
        {
            // A strand with n points gives n − 1 rods, each joining consecutive points; fewer than
            // two points gives none.
            if (strand == null || strand.Count < 2)
            {
                return;
            }

            for (int i = 0; i < strand.Count - 1; i++)
            {
                TryAddRod(slide, strand[i], strand[i + 1], diameter, rgb, sink);
            }
        }

        private static void AppendRungs(
            Slide slide,
            IList<(float x, float y, float z)> strand1,
            IList<(float x, float y, float z)> strand2,
            DnaHelixOptions opt,
            List<Shape> sink)
        {
            if (strand1 == null || strand2 == null)
            {
                return;
            }

            // Point i of each strand is paired; points beyond the shorter list get no rung.
            int n = Math.Min(strand1.Count, strand2.Count);
            for (int i = 0; i < n; i++)
            {
                TryAddRod(slide, strand1[i], strand2[i], opt.RungRodPt, opt.RungOleRgb, sink);
            }
        }

        private static void TryAddRod(
            Slide slide,
            (float x, float y, float z) a,
            (float x, float y, float z) b,
            float diameter,
            int rgb,
            List<Shape> sink)
        {
            float dx = b.x - a.x;
            float dy = b.y - a.y;
            float dz = b.z - a.z;
            float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A segment shorter than 0.35 pt is skipped without error.
            if (len < 0.35f)
            {
                return;
            }

            // The rod is placed by its midpoint, oriented along (dx, dy, dz) and sized by the full
            // length.
            float cx = (a.x + b.x) * 0.5f;
            float cy = (a.y + b.y) * 0.5f;
            float cz = (a.z + b.z) * 0.5f;
            Shape rod = ShapeThreeDFormatHelper.CreateOrientedCapsuleRod(
                slide, dx, dy, dz, cx, cy, cz, len, diameter, rgb, true);
            // A null result from the helper is dropped, so the sink may hold fewer rods than
            // segments.
            if (rod != null)
            {
                sink.Add(rod);
            }
        }
    }
}
