/*
 * Builds a ball-and-stick or face mesh on a PowerPoint slide from saved or dialog-edited options.
 * RunWithDialog loads the stored options, shows the options form, saves the user's choice and then
 * calls GenerateOnSlide, which can also be called directly without a dialog. GenerateOnSlide gets
 * a mesh from the geometry service, adds face, rod and sphere shapes in that order into one list,
 * groups them, and then does the 3D preparation. When height displacement is on, each rod and
 * sphere is paired with its height, and these records are applied to the finished group
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EVNERIA.Services.Shape3D;
using EVNERIA.UI;

namespace EVNERIA.Services.PlaneSubdivide
{
    /// <summary>
    /// 根据当前结构配置在幻灯片上绘制面片、杆与小球。
    /// </summary>
    internal static class PlaneSubdivideBuilderService
    {
        /// <summary>
        /// AutoShape type passed to Shapes.AddShape for spheres.
        /// </summary>
        private const int MsoShapeOval = 9;
        private const int MsoShapeRectangle = 1;
        /// <summary>
        /// Compared against Shape.Type to confirm that a Group call really produced a group.
        /// </summary>
        private const int MsoShapeGroup = 6;

        /// <summary>
        /// Upper limits on sphere count, checked before any shape is added. The 3D mode allows
        /// fewer spheres than the flat mode.
        /// </summary>
        private const int MaxSpheresThreeD = 400;
        private const int MaxSpheresFlat = 800;

        /// <summary>
        /// Needs an open document window with a current slide, and throws InvalidOperationException
        /// otherwise. If the user cancels the dialog, nothing is saved or drawn.
        /// </summary>
        public static void RunWithDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null)
            {
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            }

            Microsoft.Office.Interop.PowerPoint.DocumentWindow docWin = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (docWin == null || docWin.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            PlaneSubdivideOptions opt = PlaneSubdivideStyleStore.LoadOrDefault();
            // Adjusts the loaded options to the size read from the current selection before the
            // dialog shows them.
            PlaneSubdivideShapeReader.TryApplySize(app, opt);

            // A readable selected shape switches the default source to that shape, so the dialog
            // opens with that mode already chosen.
            if (PlaneSubdivideShapeReader.TryRead(app, out PlaneSubdivideSelectionInfo selection))
            {
                opt.SourceMode = PlaneSubdivideSourceMode.SelectedShape;
            }

            PlaneSubdivideOptions userOpt;
            using (PlaneSubdivideOptionsForm form = new PlaneSubdivideOptionsForm(opt, app))
            {
                if (OfficeModalHelper.ShowDialog(form, null) != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                userOpt = form.UserOptions;
            }

            // The options are saved before generation, so they persist even if GenerateOnSlide
            // throws.
            PlaneSubdivideStyleStore.Save(userOpt);
            // Starts a fresh undo entry first, so the shapes added below can be undone apart from
            // earlier edits.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            Microsoft.Office.Interop.PowerPoint.Shape assembly = GenerateOnSlide(docWin.View.Slide, userOpt, app);
            if (assembly != null)
            {
                // Selects the resulting group, or the single shape, so the user can move or rotate
                // it right away.
                ShapeThreeDFormatHelper.TrySelectShape(assembly);
            }
        }

        /// <summary>
        /// 不弹窗：按给定选项在指定幻灯片生成图形（一键预览与对话框共用）。
        /// </summary>
        internal static Microsoft.Office.Interop.PowerPoint.Shape GenerateOnSlide(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            PlaneSubdivideOptions opt,
            Microsoft.Office.Interop.PowerPoint.Application app = null)
        {
            // Returns null for a null slide or when no shape is created. It throws
            // InvalidOperationException when the selected-shape source cannot be read, the mesh
            // has no quads, or the sphere count is over the cap.
            if (slide == null)
            {
                return null;
            }

            // Normalize runs on the clone, not on the caller's reference. A null opt falls back to
            // the stored options.
            opt = opt?.Clone() ?? PlaneSubdivideStyleStore.LoadOrDefault();
            opt.Normalize();

            PlaneSubdivideSelectionInfo sel = null;
            if (opt.SourceMode == PlaneSubdivideSourceMode.SelectedShape)
            {
                if (app == null || !PlaneSubdivideShapeReader.TryRead(app, out sel))
                {
                    throw new InvalidOperationException("「选中形状」模式需要先选中一个矩形或封闭自由曲线。");
                }
            }

            float halfW;
            float halfH;
            // If the master size cannot be read, fixed fallback half-extents are used so the
            // rectangle source still has bounds.
            try
            {
                halfW = slide.Master.Width / 2f;
                halfH = slide.Master.Height / 2f;
            }
            catch
            {
                halfW = 360f;
                halfH = 270f;
            }

            // Without a selection the mesh is built from the slide's half-width and half-height.
            // Otherwise the selected shape defines its outline.
            PlaneSubdivideMesh mesh = sel == null
                ? PlaneSubdivideGeometry.Build(opt, null, halfW, halfH)
                : PlaneSubdivideGeometry.Build(opt, sel);
            if (mesh.Quads.Count == 0)
            {
                throw new InvalidOperationException("未能生成有效网格，请增大分段数或换用矩形源。");
            }

            // The count check happens before any shape is inserted, so going over the cap leaves
            // the slide unchanged. For example, 500 points pass in flat mode (cap 800) but throw
            // in 3D mode (cap 400).
            int sphereCount = opt.KeepSpheres
                ? PlaneSubdivideGeometry.CollectPlacementPoints(mesh, opt).Count
                : 0;
            int cap = opt.UseThreeD ? MaxSpheresThreeD : MaxSpheresFlat;
            if (sphereCount > cap)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.CurrentCulture,
                    "当前参数预计 {0} 个小球，超过建议上限 {1}。请减小分段/细分级别或改用边中点/面心分布。",
                    sphereCount,
                    cap));
            }

            // Diameter is twice the radius, with a floor of 4 pt. A radius of 1.5 gives 3, which
            // is raised to 4.
            float size = Math.Max(4f, opt.SphereRadiusPt * 2f);
            float thickness = Math.Max(1f, opt.RodWidthPt);
            List<Microsoft.Office.Interop.PowerPoint.Shape> shapes = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            List<PlaneSubdivideDisplacementRecord> dispRecords = new List<PlaneSubdivideDisplacementRecord>();
            // Records pair each displaced shape with its height. They are used only in the 3D
            // branch below.
            bool dispOn = opt.UsesHeightDisplacement;

            if (opt.KeepFaceFill)
            {
                PlaneSubdivideFaceBuilder.AppendFaceShapes(slide, mesh, opt, shapes);
            }

            if (opt.KeepWireframe)
            {
                // Each edge is a pair of vertex indices. Both ends are sampled for height only
                // when displacement is on; otherwise z is 0 before projection to slide
                // coordinates.
                foreach ((int a, int b) in mesh.Edges)
                {
                    (float x1, float y1) = mesh.Vertices[a];
                    (float x2, float y2) = mesh.Vertices[b];
                    float z1 = dispOn ? PlaneSubdivideDisplacement.Sample(mesh, opt, x1, y1) : 0f;
                    float z2 = dispOn ? PlaneSubdivideDisplacement.Sample(mesh, opt, x2, y2) : 0f;
                    (float px1, float py1) = PlaneSubdivideHeightProjection.ToSlide(mesh, opt, x1, y1, z1);
                    (float px2, float py2) = PlaneSubdivideHeightProjection.ToSlide(mesh, opt, x2, y2, z2);
                    Microsoft.Office.Interop.PowerPoint.Shape rod;
                    // Displaced edges become 3D rods with fixed orientation arguments. Flat edges
                    // become rotated rectangles.
                    if (dispOn)
                    {
                        rod = ShapeThreeDFormatHelper.InsertRod(slide, px1, py1, px2, py2, thickness,
                            opt.RodOleRgb, 0d, 45d, 0.45, true);
                    }
                    else
                    {
                        rod = InsertPlanarRod(slide, px1, py1, px2, py2, thickness, opt.RodOleRgb);
                    }

                    // A null rod, from a too-short edge or a failed insert, is skipped and gets no
                    // displacement record.
                    if (rod != null)
                    {
                        shapes.Add(rod);
                        if (dispOn)
                        {
                            // CenterZ is the mean of the end heights. The direction combines the
                            // projected slide delta with the height difference, and the anchor is
                            // the projected midpoint.
                            dispRecords.Add(new PlaneSubdivideDisplacementRecord
                            {
                                Shape = rod,
                                CenterZ = (z1 + z2) * 0.5f,
                                HasRodDirection = true,
                                DirX = px2 - px1,
                                DirY = py2 - py1,
                                DirZ = z2 - z1,
                                AnchorX = (px1 + px2) * 0.5f,
                                AnchorY = (py1 + py2) * 0.5f
                            });
                        }
                    }
                }
            }

            if (opt.KeepSpheres)
            {
                List<(float x, float y)> pts = PlaneSubdivideGeometry.CollectPlacementPoints(mesh, opt);
                foreach ((float x, float y) in pts)
                {
                    float z = dispOn ? PlaneSubdivideDisplacement.Sample(mesh, opt, x, y) : 0f;
                    (float px, float py) = PlaneSubdivideHeightProjection.ToSlide(mesh, opt, x, y, z);
                    // Offsets by half the size so the oval is centered on the projected point.
                    float left = px - size / 2f;
                    float top = py - size / 2f;
                    dynamic dynSlide = slide;
                    Microsoft.Office.Interop.PowerPoint.Shape sphere = (Microsoft.Office.Interop.PowerPoint.Shape)dynSlide.Shapes.AddShape(MsoShapeOval, left, top, size, size);
                    // Styling failures are ignored. The sphere is still kept and grouped with its
                    // default look.
                    try
                    {
                        dynamic d = sphere;
                        d.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        d.Fill.ForeColor.RGB = opt.SphereOleRgb;
                        d.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    }
                    catch
                    {
                        // ignore
                    }

                    shapes.Add(sphere);
                    if (dispOn)
                    {
                        dispRecords.Add(new PlaneSubdivideDisplacementRecord
                        {
                            Shape = sphere,
                            CenterZ = z
                        });
                    }
                }
            }

            if (shapes.Count == 0)
            {
                return null;
            }

            Microsoft.Office.Interop.PowerPoint.Shape assembly;
            if (opt.UseThreeD)
            {
                // Leaves are prepared for 3D before grouping. The assembly is prepared after
                // grouping.
                ShapeOneClick3DService.PrepareBallStickThreeDLeaves(slide, shapes);
                assembly = GroupShapes(slide, shapes);
                // A failed group with one shape falls back to that shape itself.
                if (assembly == null && shapes.Count == 1)
                {
                    assembly = shapes[0];
                }

                if (assembly != null)
                {
                    Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(assembly);
                }

                if (dispOn && assembly != null)
                {
                    // Heights are applied only after grouping, and only in 3D mode. Then a fixed
                    // isometric view is set.
                    PlaneSubdivideDisplacementApplier.ApplyToAssembly(assembly, dispRecords);
                    Shape3DRotationService.TryApplyStandardView(assembly, Shape3DStandardView.IsometricLeftDown);
                }
            }
            else
            {
                assembly = GroupShapes(slide, shapes);
                if (assembly != null)
                {
                    Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(assembly);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Draws a flat rod as a rectangle centered on the segment's midpoint and rotated to the
        /// segment's angle. For (0,0) to (30,40) with thickness 2: len 50, center (15,20), left
        /// -10, top 19, rotation atan2(40,30) ≈ 53.13°.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape InsertPlanarRod(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            float x1,
            float y1,
            float x2,
            float y2,
            float thickness,
            int rgb)
        {
            float dx = x2 - x1;
            float dy = y2 - y1;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Segments shorter than 0.5 pt return null and produce no shape.
            if (len < 0.5)
            {
                return null;
            }

            float cx = (x1 + x2) * 0.5f;
            float cy = (y1 + y2) * 0.5f;
            float rot = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
            // The rod height has a floor of 1 pt, whatever thickness is passed in.
            float h = Math.Max(1f, thickness);

            try
            {
                dynamic dynSlide = slide;
                Microsoft.Office.Interop.PowerPoint.Shape rod = (Microsoft.Office.Interop.PowerPoint.Shape)dynSlide.Shapes.AddShape(
                    MsoShapeRectangle,
                    cx - len * 0.5,
                    cy - h / 2f,
                    (float)len,
                    h);
                // Rotation turns the shape about its own center, which is why the box is placed
                // centered on the midpoint before it is rotated.
                rod.Rotation = rot;
                dynamic d = rod;
                d.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                d.Fill.ForeColor.RGB = rgb;
                d.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                return rod;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for an empty list and the single shape for a list of one. Otherwise it
        /// returns the new group, or null if grouping fails or the result is not a group.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape GroupShapes(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            List<Microsoft.Office.Interop.PowerPoint.Shape> shapes)
        {
            if (shapes == null || shapes.Count == 0)
            {
                return null;
            }

            if (shapes.Count == 1)
            {
                return shapes[0];
            }

            try
            {
                // Grouping by name is tried first. If that throws, the shapes' collection positions are used
                // instead.
                object[] names = new object[shapes.Count];
                for (int i = 0; i < shapes.Count; i++)
                {
                    names[i] = shapes[i].Name;
                }

                dynamic dynSlide = slide;
                Microsoft.Office.Interop.PowerPoint.Shape grp = (Microsoft.Office.Interop.PowerPoint.Shape)dynSlide.Shapes.Range(names).Group();

                return IsGroupShape(grp) ? grp : null;
            }
            catch
            {
                try
                {
                    // The fallback builds the range from each shape's z-order position instead of
                    // its name.
                    float[] positions = new float[shapes.Count];
                    for (int i = 0; i < shapes.Count; i++)
                    {
                        positions[i] = shapes[i].ZOrderPosition;
                    }

                    dynamic dynSlide = slide;
                    Microsoft.Office.Interop.PowerPoint.Shape grp = (Microsoft.Office.Interop.PowerPoint.Shape)dynSlide.Shapes.Range(positions).Group();
                    return IsGroupShape(grp) ? grp : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Shapes whose type cannot be read count as not a group.
        /// </summary>
        private static bool IsGroupShape(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                dynamic d = shape;
                return (int)d.Type == MsoShapeGroup;
            }
            catch
            {
                return false;
            }
        }
    }
}
