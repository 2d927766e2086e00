/*
 * Builds a ball-and-stick lattice model out of PowerPoint shapes on the current slide.
 * RunWithDialog checks that a slide is open, shows the options form, saves the chosen options,
 * calls the undo-entry helper and then calls GenerateOnSlide, selecting whatever shape it returns.
 * GenerateOnSlide gets atom positions, bonds and box corners from LatticeGeometry and centres them
 * on the slide. It draws box edges, then bond rods, then spheres, and groups the result. Fast mode
 * draws flat rotated rectangles and plain ovals, while 3D mode hands rods and spheres to
 * ShapeThreeDFormatHelper and allows fewer atoms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;

namespace EVNERIA.Services.Lattice
{
    internal static class LatticeBuilderService
    {
        /// <summary>
        /// AutoShape type values passed to AddShape through dynamic calls.
        /// </summary>
        private const int MsoShapeOval = 9;
        private const int MsoShapeRectangle = 1;
        /// <summary>
        /// Per-mode atom caps: a scene above its cap throws before any shape is drawn.
        /// </summary>
        private const int MaxAtomsFast = 500;
        private const int MaxAtomsThreeD = 200;

        public static void RunWithDialog(Application app)
        {
            if (app == null)
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");

            var dw = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (dw == null || dw.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");

            LatticeOptions opt;
            using (var dlg = new LatticeModelOptionsForm(LatticeStyleStore.LoadOrDefault()))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != System.Windows.Forms.DialogResult.OK)
                    return;
                opt = dlg.UserOptions;
            }

            // Saving happens before drawing, so the options persist even when generation then
            // throws for too many atoms.
            LatticeStyleStore.Save(opt);
            // Runs before any shape is added, so whatever undo entry it starts precedes the whole
            // build.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var created = GenerateOnSlide((Slide)dw.View.Slide, opt);
            if (created != null)
                ShapeThreeDFormatHelper.TrySelectShape(created);
        }

        internal static Shape GenerateOnSlide(Slide slide, LatticeOptions opt)
        {
            if (slide == null)
                return null;
            // Working on a clone keeps Normalize from altering the caller's object; null options
            // fall back to the stored ones.
            opt = opt?.Clone() ?? LatticeStyleStore.LoadOrDefault();
            opt.Normalize();

            var scene = LatticeGeometry.Build(opt);
            // An empty scene yields null, so RunWithDialog selects nothing.
            if (scene.Atoms.Count == 0)
                return null;
            var maxAtoms = opt.FastMode ? MaxAtomsFast : MaxAtomsThreeD;
            if (scene.Atoms.Count > maxAtoms)
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                    "当前参数预计 {0} 个原子，超过{1}模式建议上限 {2}。请减小列/行/层或点数，或启用快速模式。",
                    scene.Atoms.Count, opt.FastMode ? "快速" : "立体", maxAtoms));

            float slideW, slideH;
            try
            {
                // Half the master size is the slide centre, e.g. a 720 by 540 master gives 360,
                // 270, the same values used as the fallback when this dynamic lookup fails.
                slideW = ((dynamic)slide).Master.Width / 2f;
                slideH = ((dynamic)slide).Master.Height / 2f;
            }
            catch
            {
                slideW = 360f;
                slideH = 270f;
            }

            // This shift moves the scene centre onto the slide centre; every atom, bond end and
            // box corner gets the same offset.
            float offsetX = slideW - scene.CenterX;
            float offsetY = slideH - scene.CenterY;
            // Sizes derive from the radius with floors: radius 10 gives 20 pt spheres and 3.5 pt
            // rods, while radius 1 gives 4 pt spheres and 1 pt rods.
            float sphereDiameter = Math.Max(4f, opt.SphereRadiusPt * 2f);
            float rodDiameter = Math.Max(1f, opt.SphereRadiusPt * 0.35f);
            int sphereRgb = opt.SphereOleRgb;
            int rodRgb = opt.RodOleRgb;
            var shapes = new List<Shape>();

            // The box is drawn first so later rods and spheres sit above it in z-order.
            if (opt.ShowBoundingBox && scene.BoxCorners.Count >= 4)
                AddBoundingBox(slide, shapes, scene, offsetX, offsetY, rodRgb, opt.FastMode);

            if (opt.KeepSticks)
            {
                foreach (var bond in scene.Bonds)
                {
                    // Bond items are indices into scene.Atoms; an atom's Item1 and Item2 are its x
                    // and y.
                    var a0 = scene.Atoms[bond.Item1];
                    var a1 = scene.Atoms[bond.Item2];
                    var rod = opt.FastMode
                        ? InsertFastRod(slide, offsetX + a0.Item1, offsetY + a0.Item2, offsetX + a1.Item1, offsetY + a1.Item2, rodDiameter, rodRgb)
                        : ShapeThreeDFormatHelper.InsertRod(slide, offsetX + a0.Item1, offsetY + a0.Item2, offsetX + a1.Item1, offsetY + a1.Item2, rodDiameter, rodRgb);
                    if (rod != null)
                        shapes.Add(rod);
                }
            }

            // Spheres come last so they cover the rod ends.
            if (opt.KeepSpheres)
            {
                foreach (var atom in scene.Atoms)
                {
                    float cx = offsetX + atom.Item1;
                    float cy = offsetY + atom.Item2;
                    float left = cx - sphereDiameter * 0.5f;
                    float top = cy - sphereDiameter * 0.5f;
                    Shape ball = (Shape)((dynamic)slide).Shapes.AddShape(MsoShapeOval, left, top, sphereDiameter, sphereDiameter);
                    try
                    {
                        dynamic b = ball;
                        // -1 and 0 are the Office true and false values; styling errors are
                        // swallowed, leaving the oval with default formatting.
                        b.Fill.Visible = -1;
                        b.Fill.ForeColor.RGB = sphereRgb;
                        b.Line.Visible = 0;
                    }
                    catch { }
                    if (!opt.FastMode)
                        ShapeThreeDFormatHelper.ApplySphere(ball);
                    shapes.Add(ball);
                }
            }

            return GroupShapes(slide, shapes);
        }

        private static void AddBoundingBox(Slide slide, List<Shape> shapes, LatticeScene scene,
            float offsetX, float offsetY, int rgb, bool fastMode)
        {
            // The modulo joins the last corner back to the first, so four corners give four edges
            // of a closed outline, each 1.2 pt thick.
            for (int i = 0; i < scene.BoxCorners.Count; i++)
            {
                var a0 = scene.BoxCorners[i];
                var a1 = scene.BoxCorners[(i + 1) % scene.BoxCorners.Count];
                var rod = fastMode
                    ? InsertFastRod(slide, offsetX + a0.Item1, offsetY + a0.Item2, offsetX + a1.Item1, offsetY + a1.Item2, 1.2f, rgb)
                    : ShapeThreeDFormatHelper.InsertRod(slide, offsetX + a0.Item1, offsetY + a0.Item2, offsetX + a1.Item1, offsetY + a1.Item2, 1.2f, rgb);
                if (rod != null)
                    shapes.Add(rod);
            }
        }

        private static Shape InsertFastRod(Slide slide, float x1, float y1, float x2, float y2, float thickness, int rgb)
        {
            float dx = x2 - x1;
            float dy = y2 - y1;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // Segments shorter than half a point produce no shape, and callers skip null results.
            if (length < 0.5)
                return null;
            float cx = (x1 + x2) * 0.5f;
            float cy = (y1 + y2) * 0.5f;
            float angle = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
            float t = Math.Max(1f, thickness);
            try
            {
                dynamic d = slide;
                // The rectangle is centred on the midpoint and rotated about its centre, e.g. from
                // (0,0) to (0,10): length 10, centre (0,5), left -5, then 90 degrees turns it
                // vertical.
                Shape rod = (Shape)d.Shapes.AddShape(MsoShapeRectangle, cx - length * 0.5, cy - t * 0.5f, (float)length, t);
                rod.Rotation = angle;
                dynamic r = rod;
                r.Fill.Visible = -1;
                r.Fill.ForeColor.RGB = rgb;
                r.Line.Visible = 0;
                return rod;
            }
            catch
            {
                // Any failure yields null, so the caller simply omits this rod.
                return null;
            }
        }

        private static Shape GroupShapes(Slide slide, List<Shape> shapes)
        {
            // No shapes gives null and a single shape is returned ungrouped.
            if (shapes.Count == 0)
                return null;
            if (shapes.Count == 1)
                return shapes[0];

            try
            {
                // Shape names are gathered into an array so the slide's Range can select every
                // created shape at once (numbers would be read as indices, not ids).
                var names = new object[shapes.Count];
                for (int i = 0; i < shapes.Count; i++)
                    names[i] = shapes[i].Name;
                dynamic group = ((dynamic)slide).Shapes.Range(names).Group();
                return (Shape)group;
            }
            catch
            {
                // If grouping fails the shapes stay loose on the slide and only the first one is
                // returned for selection.
                return shapes[0];
            }
        }
    }
}
