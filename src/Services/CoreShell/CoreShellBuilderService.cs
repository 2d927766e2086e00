/*
 * Builds a layered icon from freeform and oval shapes on the slide shown in the PowerPoint window.
 * RunWithDialog checks for a visible slide, shows the options form seeded with stored settings,
 * saves the normalized choice, opens an undo step and calls GenerateOnSlide. GenerateOnSlide
 * resolves geometry around the slide centre and draws in a fixed order: body, paired side shades,
 * inner heart, then an optional core sphere. Drawing failures are swallowed per shape, so missing
 * pieces are skipped and the rest still appears. The pieces are grouped at the end, first by name
 * and then by Id position as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.ColorTools;
using EVNERIA.UI;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

#pragma warning disable CS0618

namespace EVNERIA.Services.CoreShell
{
    /// <summary>
    /// CoreShell 图标生成与绘制逻辑解耦；对话框中点「生成图标」调用 <see cref="GenerateOnSlide"/>。
    /// </summary>
    internal static class CoreShellBuilderService
    {
        /// <summary>弹出对话框，用户点「生成图标」后生成形状。</summary>
        public static void RunWithDialog(Application app)
        {
            if (app == null) throw new InvalidOperationException("PowerPoint application is unavailable.");

            // The slide is checked before the dialog opens, so the user is never asked for options
            // that cannot be drawn.
            DocumentWindow window = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (window == null || window.View == null || window.View.Slide == null)
                throw new InvalidOperationException("Please open a presentation and select a slide.");

            CoreShellOptions loaded = CoreShellStyleStore.LoadOrDefault();
            using (CoreShellOptionsForm form = new CoreShellOptionsForm(loaded))
            {
                if (OfficeModalHelper.ShowDialog(form, null) != DialogResult.OK)
                    return;
                // If the form returns no options, the stored or default settings are drawn instead
                // of cancelling.
                CoreShellOptions picked = form.UserOptions ?? CoreShellStyleStore.LoadOrDefault();
                picked.Normalize();
                // Settings are saved before drawing, so a failed generation still keeps the user's
                // choice for the next run.
                CoreShellStyleStore.Save(picked);

                // The undo entry is opened before any shape is added, so that the whole icon can
                // be undone in one step.
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

                Slide slide = (Slide)window.View.Slide;
                Shape created = GenerateOnSlide(app, slide, picked);
                if (created != null)
                    ShapeThreeDFormatHelper.TrySelectShape(created);
            }
        }

        private const int MsoShapeOval = 9;
        private const int MsoShapeGroup = 6;
        /// <summary>COM 布尔属性 true 使用 -1。</summary>
        private const int MsoTriStateTrue = -1;

        // ---------- 绘制入口 ----------

        /// <summary>无 UI：在指定幻灯片上按 <paramref name="options"/> 生成一个 CoreShell 图标并返回该图标顶层形状。</summary>
        internal static Shape GenerateOnSlide(Application app, Slide slide, CoreShellOptions options)
        {
            if (slide == null || options == null) return null;
            // Normalize runs on the clone, not on the instance the caller passed in.
            options = options.Clone();
            options.Normalize();

            float sw, sh;
            try
            {
                // Half the master size gives the slide centre; for a 720 by 540 point slide that
                // is (360, 270), the same as the fallback used when the master cannot be read.
                sw = slide.Master.Width / 2f;
                sh = slide.Master.Height / 2f;
            }
            catch
            {
                sw = 360f;
                sh = 270f;
            }

            CoreShellResolvedGeometry g = CoreShellGeometry.Resolve(options, sw, sh);
            int colOuter = ColorCore.HexToOle(options.OuterShellHex);
            int colInner = ColorCore.HexToOle(options.InnerWallHex);
            // The left and right shades come from the outer colour scaled by 0.78 and 1.12, so the
            // two halves of each pair differ in tone.
            int colL = CoreShellGeometry.ShadeOle(colOuter, 0.78f);
            int colR = CoreShellGeometry.ShadeOle(colOuter, 1.12f);

            List<Shape> all = new List<Shape>();
            PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);

            // 中轴外壳
            Shape bodyShape = TryAddFreeform(slide, g.ShellBodyPoints, colOuter, "ALVOFEN-CS-Body");
            if (bodyShape != null)
            {
                ApplyFillLine(bodyShape, colOuter, options);
                all.Add(bodyShape);
            }

            // 对称心形阴影层
            for (int ly = 0; ly < options.ShellLayerCount; ly++)
            {
                // The requested layer count can exceed the pairs the geometry produced; extra
                // layers are ignored rather than indexed out of range.
                if (ly >= g.HeartPairs.Count) break;

                Shape leftShade = TryAddFreeform(slide, g.HeartPairs[ly].LeftHeart, colL, "ALVOFEN-CS-HeartL" + ly);
                Shape rightShade = TryAddFreeform(slide, g.HeartPairs[ly].RightHeart, colR, "ALVOFEN-CS-HeartR" + ly);
                if (leftShade != null)
                {
                    ApplyFillLine(leftShade, colL, options);
                    all.Add(leftShade);
                }
                if (rightShade != null)
                {
                    ApplyFillLine(rightShade, colR, options);
                    all.Add(rightShade);
                }
            }

            // 内壁（橙色）单片心形
            Shape innerHeart = TryAddFreeform(slide, g.OrangeHeartPoints, colInner, "ALVOFEN-CS-Orange");
            if (innerHeart != null)
            {
                ApplyFillLine(innerHeart, colInner, options);
                all.Add(innerHeart);
            }

            // 核心球体
            if (g.IncludeCore)
            {
                // The core is centred exactly on the slide centre, so its bounding box starts one
                // radius up and to the left.
                Shape core = TryAddOval(slide, sw, sh, g.CoreRadiusPt, ColorCore.HexToOle(options.CoreHex),
                    options, "ALVOFEN-CS-Core");
                if (core != null) all.Add(core);
            }

            // Returns null only when every shape failed; a single shape or disabled grouping
            // returns the last shape drawn.
            if (all.Count == 0) return null;
            if (!options.GroupAfterGenerate || all.Count == 1) return all[all.Count - 1];

            Shape group = GroupShapes(slide, all);
            // If grouping yields nothing, the body (or the first shape that did get drawn) stands
            // in as the icon.
            return group ?? all[0];
        }

        // ---------- 绘制细节 ----------

        private static Shape TryAddOval(Slide slide, float cx, float cy, float radius, int fillOle,
            CoreShellOptions options, string name)
        {
            // A radius under 2 points is treated as no core and draws nothing.
            if (radius < 2f) return null;
            try
            {
                float size = radius * 2f;
                // The oval is placed by its bounding box, so a radius of 10 at centre (360, 270)
                // gives left 350, top 260 and size 20.
                Shape s = (Shape)((dynamic)slide).Shapes.AddShape(MsoShapeOval, cx - radius, cy - radius, size, size);
                ApplyFillLine(s, fillOle, options);
                TrySphere(s);
                try { s.Name = name; } catch { }
                return s;
            }
            catch { return null; }
        }

        private static Shape TryAddFreeform(Slide slide, List<(float X, float Y)> pts, int fillOle, string name)
        {
            // A freeform needs at least three points to enclose an area.
            if (pts == null || pts.Count < 3) return null;
            try
            {
                // The builder starts at the first point and joins the rest with straight segments
                // and corner nodes; the shape is left open, not closed back to the start.
                var builder = ((dynamic)slide).Shapes.BuildFreeform(1, pts[0].X, pts[0].Y);
                for (int i = 1; i < pts.Count; i++)
                    builder.AddNodes(0, 1, pts[i].X, pts[i].Y);
                Shape s = (Shape)builder.ConvertToShape();
                // The outline is hidden here; GenerateOnSlide applies the real outline options
                // right after.
                ApplyFillLine(s, fillOle, new CoreShellOptions { ShowOutline = false });
                try { s.Name = name; } catch { }
                return s;
            }
            catch { return null; }
        }

        // ---------- 三维格式 ----------

        private static void TrySphere(Shape shape)
        {
            // If the 3-D format cannot be applied, the oval stays a flat circle.
            try { ShapeThreeDFormatHelper.ApplySphere(shape, 0, 45, 0.45, false); }
            catch { }
        }

        private static void ApplyFillLine(Shape shape, int fillOle, CoreShellOptions options)
        {
            if (shape == null) return;
            try
            {
                dynamic s = shape;
                // COM expects the tri-state value -1 for true, not 1.
                s.Fill.Visible = MsoTriStateTrue;
                s.Fill.Solid();
                s.Fill.ForeColor.RGB = fillOle;

                // Weights of 0.05 points or less count as no outline, so the line is hidden rather
                // than drawn nearly invisible.
                if (options.ShowOutline && options.OutlineWeightPt > 0.05f)
                {
                    s.Line.Visible = MsoTriStateTrue;
                    s.Line.Weight = options.OutlineWeightPt;
                    s.Line.ForeColor.RGB = 0x333333;
                }
                else
                {
                    s.Line.Visible = 0;
                }
            }
            catch { }
        }

        private static Shape GroupShapes(Slide slide, List<Shape> shapes)
        {
            if (shapes == null || shapes.Count == 0) return null;
            if (shapes.Count == 1) return shapes[0];

            try
            {
                object[] names = new object[shapes.Count];
                // Grouping by name can match shapes with the same name from an earlier icon on
                // this slide. The matched shapes are checked by Id before grouping, the result type
                // is checked, and positions found by Id are used as a fallback.
                for (int i = 0; i < shapes.Count; i++) names[i] = shapes[i].Name;

                dynamic range = ((dynamic)slide).Shapes.Range(names);
                // The range must hold exactly as many shapes as were drawn; a shorter or longer
                // match fails the check.
                bool ours = (int)range.Count == shapes.Count;
                for (int i = 1; ours && i <= shapes.Count; i++)
                {
                    int id = (int)range.Item(i).Id;
                    ours = shapes.Exists(s => s.Id == id);
                }
                Shape grouped = ours ? (Shape)range.Group() : null;
                // Grouping is accepted only when the result reports the group shape type.
                if (grouped != null && (int)((dynamic)grouped).Type == MsoShapeGroup)
                {
                    try { grouped.Name = "ALVOFEN-CoreShell"; } catch { }
                    return grouped;
                }
            }
            catch { }

            try
            {
                // Each entry holds the 1-based slide position of the shape with the same list
                // index, found by scanning all slide shapes by Id.
                int[] idx = new int[shapes.Count];
                dynamic slideShapes = ((dynamic)slide).Shapes;
                int total = (int)slideShapes.Count;
                for (int j = 1; j <= total; j++)
                {
                    int id = (int)slideShapes.Item(j).Id;
                    int k = shapes.FindIndex(s => s.Id == id);
                    if (k >= 0) idx[k] = j;
                }
                return (Shape)slideShapes.Range(idx).Group();
            }
            catch
            {
                // When both grouping paths fail, the first shape stands in for the icon and the
                // pieces stay ungrouped.
                return shapes[0];
            }
        }

    }
}
