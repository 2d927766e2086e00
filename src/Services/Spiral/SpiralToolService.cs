/*
 * Builds a 3D spiral on the current slide from a set of options: either a freeform helix tube,
 * copies of the selected shapes along the helix, strands swept through the selection, or a
 * DNA-style double helix with rungs. RunWithDialog gathers the options (from a preset, or from the
 * saved style plus a dialog) and picks the mode from the selection. It then calls Generate, which
 * normalizes the options and centres the helix on the selection or the slide. Each mode adds the
 * shapes it creates to one shared list, and SpiralAssemblyFinisher turns that list into the
 * returned shape.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Office.Interop.PowerPoint;
using Color = System.Windows.Media.Color;
using OleColor = System.Int32;
using EVNERIA.Services.Shape3D;
using EVNERIA.UI;

namespace EVNERIA.Services.Spiral
{
    /// <summary>
    /// 独立螺旋成型工具：幻灯片中央生成 3D 螺旋管（或选区沿线排布）。
    /// </summary>
    internal static class SpiralToolService
    {
        /// <summary>
        /// Entry point from the UI. It throws when there is no application or no open slide, and
        /// returns with no change if the dialog is cancelled.
        /// </summary>
        public static void RunWithDialog(Application app, SpiralToolMode? presetMode = null)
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

            SpiralToolOptions options;
            // The DNA preset skips both the dialog and the saved style, so nothing is persisted on
            // that path.
            if (presetMode == SpiralToolMode.DnaFullWorkflow)
            {
                options = SpiralToolOptions.CreateDnaPreset();
            }
            else
            {
                options = SpiralToolStyleStore.LoadOrDefault();
                // These two values are forced before the dialog opens, so the form always starts
                // in array mode with PDF finishing off, whatever was saved last time.
                options.Mode = SpiralToolMode.ArraySelection;
                options.ApplyPdfFinishing = false;
                using (var dialog = new SpiralToolOptionsForm(options))
                {
                    if (OfficeModalHelper.ShowDialog(dialog) != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }

                    options = dialog.UserOptions;
                }

                SpiralToolStyleStore.Save(options);
            }
            // For every non-DNA run, the mode picked in the dialog is replaced here: any usable
            // selected shape means array placement, and an empty selection means the plain helix
            // tube.
            if (options.Mode != SpiralToolMode.DnaFullWorkflow)
            {
                var preset = CollectTemplateShapes(app);
                options.Mode = preset.Count > 0 ? SpiralToolMode.ArraySelection : SpiralToolMode.RodChain;
            }
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var group = Generate(app, window.View.Slide, options);
            if (group != null)
            {
                ShapeThreeDFormatHelper.TrySelectShape(group);
            }
        }

        /// <summary>
        /// Returns null only for a null slide or null options. It throws if the chosen mode
        /// produced no shapes. Otherwise it returns whatever ApplyPdfWorkflow builds from the
        /// collected shapes, which RunWithDialog then selects.
        /// </summary>
        internal static Shape? Generate(Application app, Slide slide, SpiralToolOptions opt)
        {
            if (slide == null || opt == null)
            {
                return null;
            }

            // Normalize runs before any option is read, and the pivot is fixed once so that every
            // mode shares the same centre.
            opt.Normalize();
            var pivot = ResolvePivot(app, slide);
            float cx = pivot.cx;
            float cy = pivot.cy;

            var sink = new List<Shape>();
            switch (opt.Mode)
            {
                case SpiralToolMode.RodChain:
                    AppendHelixFreeform(slide, cx, cy, opt, sink);
                    break;
                case SpiralToolMode.SweepSelection:
                    AppendSweepSelection(app, slide, cx, cy, opt, sink, arrayMode: false);
                    break;
                case SpiralToolMode.ArraySelection:
                    AppendSweepSelection(app, slide, cx, cy, opt, sink, arrayMode: true);
                    break;
                case SpiralToolMode.DnaFullWorkflow:
                    AppendDnaWorkflow(app, slide, cx, cy, opt, sink);
                    break;
            }

            if (sink.Count == 0)
            {
                throw new InvalidOperationException("未能生成螺旋对象，请检查参数或选区。");
            }

            return SpiralAssemblyFinisher.ApplyPdfWorkflow(slide, sink, opt);
        }

        /// <summary>
        /// Sets the view, finishing and grouping flags on the caller's options object itself, not a
        /// copy, so the later ApplyPdfWorkflow call in Generate sees them switched off.
        /// </summary>
        private static void AppendHelixFreeform(Slide slide, float cx, float cy, SpiralToolOptions opt, List<Shape> sink)
        {
            if (opt.Is2DPlane)
            {
                opt.ApplyGenerationTopView = false; // 锁定平面时禁止强制正视，允许倾斜角度
            }
            else
            {
                opt.ApplyGenerationTopView = true;  // 3D 螺旋强制俯视
            }
            opt.ApplyIsometricView = false;
            opt.ApplyPdfFinishing = false;
            opt.GroupAfter = false;
            var shape = SpiralHelixFreeformBuilder.TryCreate(slide, cx, cy, opt, ResolveRodColor(opt));
            if (shape != null)
            {
                sink.Add(shape);
            }
        }

        /// <summary>
        /// Draws one capsule rod between each pair of neighbouring sample points, so N points give
        /// at most N-1 rods. TryAddRod drops any pair that is closer than 0.35 pt.
        /// </summary>
        private static void AppendRodChain(Slide slide, float cx, float cy, SpiralToolOptions opt, int rgb, List<Shape> sink)
        {
            var points = SpiralHelixPath.Sample(cx, cy, opt, 0f);
            for (int i = 0; i < points.Count - 1; i++)
            {
                TryAddRod(slide, points[i], points[i + 1], opt.RodDiameterPt, rgb, sink);
            }
        }

        private static void AppendSweepSelection(Application app, Slide slide, float cx, float cy, SpiralToolOptions opt, List<Shape> sink, bool arrayMode)
        {
            var selection = CollectTemplateShapes(app);
            if (selection.Count == 0)
            {
                throw new InvalidOperationException(arrayMode ? "请选中要沿螺旋阵列的对象（如化学键圆棍）。" : "请选中要沿螺旋分布的对象（如两个圆形截面）。");
            }

            // Density is raised on a clone so the caller's options keep their own value. In array
            // mode it is at least 0.02.
            var arrayOpt = opt.Clone();
            if (arrayMode)
            {
                arrayOpt.Density = Math.Max(0.02f, opt.Density);
            }

            // Each selected template gets its own phase offset, so with two templates the strands
            // start half a turn apart.
            var phases = BuildTemplatePhases(selection.Count);
            for (int k = 0; k < selection.Count; k++)
            {
                var template = selection[k];
                var points = SpiralHelixPath.Sample(cx, cy, arrayOpt, phases[k]);
                if (!arrayMode)
                {
                    var strandRgb = ResolveTemplateStrandColor(template, k, opt);
                    SpiralHelixStrandBuilder.AppendContinuousStrand(slide, points, template, opt.AutoRotate, opt.RodDiameterPt, strandRgb, sink);
                    continue;
                }

                // The Max(1, …) guard avoids dividing by zero when only one point is sampled. t
                // runs from 0 at the first point to 1 at the last, e.g. 5 points give t = 0, 0.25,
                // 0.5, 0.75, 1.
                int nSegments = Math.Max(1, points.Count - 1);
                for (int i = 0; i < points.Count; i++)
                {
                    var pt = points[i];
                    // A copy is made for every sample point. If a copy fails, that point is
                    // skipped and the loop carries on.
                    var dup = Shape3DArrayPlacement.TryDuplicateShapeToSlideRoot(template, slide);
                    if (dup == null)
                    {
                        continue;
                    }

                    float t = (float)i / nSegments;
                    PlaceOnHelix(dup, pt, opt.AutoRotate);
                    ApplySizeAlongSpiral(dup, opt, t);
                    sink.Add(dup);
                }
            }
        }

        /// <summary>
        /// Both strands are sampled in full, then reduced with one shared index list, so pathA[i]
        /// and pathB[i] are always matching rung ends.
        /// </summary>
        private static void AppendDnaWorkflow(Application app, Slide slide, float cx, float cy, SpiralToolOptions opt, List<Shape> sink)
        {
            var templates = CollectTemplateShapes(app);
            var strands = SpiralHelixPath.SampleDoubleHelix(cx, cy, opt);
            var fullA = strands.Item1;
            var fullB = strands.Item2;
            var sampleIdx = SpiralHelixPath.BuildRungIndices(fullA.Count, opt.RungStep);
            var pathA = SpiralHelixPath.ExtractNodesAtIndices(fullA, sampleIdx);
            var pathB = SpiralHelixPath.ExtractNodesAtIndices(fullB, sampleIdx);

            int colorA = HexToOle(opt.Strand1ColorHex, 0xEA3393);
            int colorB = HexToOle(opt.Strand2ColorHex, 0x08B3EA);
            int rungRgb = HexToOle(opt.RungColorHex, 0xB8A394);

            // With at least two templates, the first two selected shapes define the two strands.
            // With fewer, both strands are drawn as plain rods and a lone selected shape is
            // ignored.
            if (templates.Count >= 2)
            {
                SpiralHelixStrandBuilder.AppendRungAlignedStrand(slide, pathA, templates[0], opt.AutoRotate, opt.RodDiameterPt, colorA, sink);
                SpiralHelixStrandBuilder.AppendRungAlignedStrand(slide, pathB, templates[1], opt.AutoRotate, opt.RodDiameterPt, colorB, sink);
            }
            else
            {
                SpiralHelixStrandBuilder.AppendContinuousStrand(slide, pathA, null, opt.AutoRotate, opt.RodDiameterPt, colorA, sink);
                SpiralHelixStrandBuilder.AppendContinuousStrand(slide, pathB, null, opt.AutoRotate, opt.RodDiameterPt, colorB, sink);
            }

            // A third selected shape, if present, is copied for every rung. Otherwise each rung is
            // a rod 0.65 times the strand diameter, with a floor of 1 pt, e.g. 6 pt gives 3.9 pt
            // and 1 pt gives 1 pt.
            var rungTemplate = templates.Count >= 3 ? templates[2] : null;
            int rungCount = Math.Min(pathA.Count, pathB.Count);
            for (int i = 0; i < rungCount; i++)
            {
                if (rungTemplate != null)
                {
                    var dup = Shape3DArrayPlacement.TryDuplicateShapeToSlideRoot(rungTemplate, slide);
                    if (dup != null)
                    {
                        OrientRungTemplate(dup, pathA[i], pathB[i], opt.AutoRotate);
                        sink.Add(dup);
                    }
                    continue;
                }

                TryAddRod(
                    slide,
                    pathA[i],
                    pathB[i],
                    Math.Max(1f, opt.RodDiameterPt * 0.65f),
                    rungRgb,
                    sink);
            }
        }

        /// <summary>
        /// The rod is centred on the midpoint of a and b and aimed along b − a. Segments shorter
        /// than 0.35 pt are skipped so that no near-zero-length capsule is created.
        /// </summary>
        private static void TryAddRod(Slide slide, SpiralHelixPath.HelixPoint a, SpiralHelixPath.HelixPoint b, float diameter, OleColor rgb, List<Shape> sink)
        {
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            float dz = b.Z - a.Z;
            float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 0.35f)
            {
                return;
            }

            var rod = ShapeThreeDFormatHelper.CreateOrientedCapsuleRod(
                slide,
                dx,
                dy,
                dz,
                (a.X + b.X) * 0.5f,
                (a.Y + b.Y) * 0.5f,
                (a.Z + b.Z) * 0.5f,
                len,
                diameter,
                rgb);
            if (rod != null)
            {
                sink.Add(rod);
            }
        }

        /// <summary>
        /// A fill that reads as 0, or a failed read, counts as no colour. The first template then
        /// falls back to the strand 1 colour, and every later one falls back to the strand 2
        /// colour.
        /// </summary>
        private static OleColor ResolveTemplateStrandColor(Shape template, int templateIndex, SpiralToolOptions opt)
        {
            try
            {
                int rgb = ShapeThreeDFormatHelper.TryReadFillRgb(template);
                if (rgb != 0)
                {
                    return rgb;
                }
            }
            catch
            {
            }

            return templateIndex == 0
                ? HexToOle(opt.Strand1ColorHex, 0xEA3393)
                : HexToOle(opt.Strand2ColorHex, 0x08B3EA);
        }

        /// <summary>
        /// The visual centre is set before Z so the shape sits on the helix point in all three
        /// axes. Rotation then follows the tangent's angle in the slide plane, e.g. tangent (0, 1)
        /// gives 90°. The pitch helper tilts the shape using the full 3D tangent.
        /// </summary>
        private static void PlaceOnHelix(Shape shape, SpiralHelixPath.HelixPoint pt, bool autoRotate)
        {
            if (shape == null)
            {
                return;
            }

            Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, pt.X, pt.Y);
            Shape3DArrayPlacement.TrySetAbsoluteZ(shape, pt.Z);

            if (!autoRotate)
            {
                return;
            }

            try
            {
                shape.Rotation = (float)(Math.Atan2(pt.TangentY, pt.TangentX) * 180.0 / Math.PI);
            }
            catch
            {
            }

            Shape3DLocalRotationHelper.TryApplyOneClickCapsulePitch(shape, pt.TangentX, pt.TangentY, pt.TangentZ, pt.X, pt.Y);
        }

        /// <summary>
        /// Scaling is skipped when the factor is within 0.001 of 1 and super scale is off. Super
        /// scale hands the whole shape to Shape3DTransformService.
        /// </summary>
        private static void ApplySizeAlongSpiral(Shape shape, SpiralToolOptions opt, float t)
        {
            if (shape == null || opt == null)
            {
                return;
            }

            float factor = opt.ResolveSizeFactor(t);
            if (Math.Abs(factor - 1f) < 0.001f && !opt.UseSuperScale)
            {
                return;
            }

            if (opt.UseSuperScale)
            {
                Shape3DTransformService.ScaleShape(shape, factor);
                return;
            }

            // Plain scaling keeps the centre fixed and clamps each side to at least 0.5 pt. For
            // example, 40×20 at (100, 50) with factor 0.5 becomes 20×10 at (110, 55), still
            // centred on (120, 60). The position uses the width and height read back after they
            // are set.
            try
            {
                float cx = shape.Left + shape.Width * 0.5f;
                float cy = shape.Top + shape.Height * 0.5f;
                float newW = Math.Max(0.5f, shape.Width * factor);
                float newH = Math.Max(0.5f, shape.Height * factor);
                shape.Width = newW;
                shape.Height = newH;
                shape.Left = cx - shape.Width * 0.5f;
                shape.Top = cy - shape.Height * 0.5f;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Places a rung copy at the midpoint between the two strand points and turns it along a →
        /// b, using the same steps and the same 0.35 pt cutoff as TryAddRod.
        /// </summary>
        private static void OrientRungTemplate(Shape shape, SpiralHelixPath.HelixPoint a, SpiralHelixPath.HelixPoint b, bool autoRotate)
        {
            if (shape == null)
            {
                return;
            }

            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            float dz = b.Z - a.Z;
            float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 0.35f)
            {
                return;
            }

            float mx = (a.X + b.X) * 0.5f;
            float my = (a.Y + b.Y) * 0.5f;
            float mz = (a.Z + b.Z) * 0.5f;
            Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, mx, my);
            Shape3DArrayPlacement.TrySetAbsoluteZ(shape, mz);

            if (!autoRotate)
            {
                return;
            }

            try
            {
                shape.Rotation = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
            }
            catch
            {
            }

            Shape3DLocalRotationHelper.TryApplyOneClickCapsulePitch(shape, dx, dy, dz, mx, my);
        }

        /// <summary>
        /// Null entries and shapes that IsOpenPath rejects are dropped. The remaining shapes keep
        /// their selection order, which decides which shape is strand A, strand B or rung.
        /// </summary>
        private static List<Shape> CollectTemplateShapes(Application app)
        {
            var list = new List<Shape>();
            var raw = ShapePictureHelper.CollectSelectedShapes(app);
            foreach (var shape in raw)
            {
                if (shape != null && !IsOpenPath(shape))
                {
                    list.Add(shape);
                }
            }

            return list;
        }

        private static bool IsOpenPath(Shape shape)
        {
            try
            {
                // Type is read through dynamic. Type values 9 and 24 are rejected, and any failure
                // to read it counts as not rejected.
                int type = (int)((dynamic)shape).Type;
                return type == 9 || type == 24;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Phases start evenly spaced over a full turn, then the first two are forced to 0 and π.
        /// For example, 3 templates give 0, π, 4π/3. A count of 0 still returns one phase of 0.
        /// </summary>
        private static float[] BuildTemplatePhases(int count)
        {
            var phases = new float[Math.Max(1, count)];
            for (int i = 0; i < phases.Length; i++)
            {
                phases[i] = (float)(2 * Math.PI * i / Math.Max(1, phases.Length));
            }

            if (phases.Length >= 2)
            {
                phases[0] = 0f;
                phases[1] = (float)Math.PI;
            }

            return phases;
        }

        /// <summary>
        /// Uses the centre of the selection's bounding box. For example, boxes (10, 20, 30×40) and
        /// (100, 0, 20×10) give (65, 30). A box with no width or no height falls back to the slide
        /// master's centre, and then to fixed values if reading the master throws.
        /// </summary>
        private static (float cx, float cy) ResolvePivot(Application app, Slide slide)
        {
            var selection = ShapePictureHelper.CollectSelectedShapes(app);
            if (selection.Count > 0)
            {
                float minL = float.MaxValue;
                float minT = float.MaxValue;
                float maxR = float.MinValue;
                float maxB = float.MinValue;
                foreach (var shape in selection)
                {
                    if (shape == null)
                    {
                        continue;
                    }

                    minL = Math.Min(minL, shape.Left);
                    minT = Math.Min(minT, shape.Top);
                    maxR = Math.Max(maxR, shape.Left + shape.Width);
                    maxB = Math.Max(maxB, shape.Top + shape.Height);
                }

                if (minL < maxR && minT < maxB)
                {
                    return ((minL + maxR) * 0.5f, (minT + maxB) * 0.5f);
                }
            }

            try
            {
                return (slide.Master.Width / 2f, slide.Master.Height / 2f);
            }
            catch
            {
                return (360f, 270f);
            }
        }

        private static OleColor ResolveRodColor(SpiralToolOptions opt)
        {
            return HexToOle(opt.Strand1ColorHex, 0x4472C4);
        }

        /// <summary>
        /// Packs the colour with red in the low byte and blue in the high byte, e.g. R=0x12,
        /// G=0x34, B=0x56 gives 0x563412. The fallback is returned only if parsing throws; ParseHex
        /// is given gray as its own default.
        /// </summary>
        private static OleColor HexToOle(string hex, OleColor fallback)
        {
            try
            {
                var color = EVNERIA.Services.Cif.ElementPalette.ParseHex(hex, System.Windows.Media.Colors.Gray);
                return color.R | (color.G << 8) | (color.B << 16);
            }
            catch
            {
                return fallback;
            }
        }
    }
}
