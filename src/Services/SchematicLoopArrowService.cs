/*
 * Draws a two-part looped arrow shape at the centre of the active slide and remembers the user's
 * settings between runs. RunWithDialog loads saved options from a key=value text file under the
 * user's application data folder, shows the options dialog, saves the confirmed options, and
 * passes them to CreateOnSlide. CreateOnSlide turns the sizes into points and asks
 * SchematicLoopArrowGeometry for the outlines of two halves. It builds each half as a freeform
 * polygon, fills both with the same colour (solid or gradient), tags them, and can group them.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using EVNERIA.UI;

namespace EVNERIA.Services
{
    /// <summary>示意图：实心内向环绕箭头（Word 形状常见双半环）。</summary>
    internal static class SchematicLoopArrowService
    {
        /// <summary>
        /// Settings file shared by LoadOrDefault and Save, one "Key=value" pair per line, written
        /// with the invariant culture.
        /// </summary>
        private static readonly string StorePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", "schematic-loop-arrow-options.txt");

        /// <summary>自由曲线节点参数固定为数值：编辑类型=1，线段类型=0。</summary>
        private const int MsoEditingCorner = 1;

        private const int MsoSegmentLine = 0;

        /// <summary>
        /// Tag key written on each half; its value is "A" or "B", so the two halves can be told
        /// apart later.
        /// </summary>
        private const string Tag = "EVNERIA_LOOP_ARROW";

        /// <summary>
        /// Requires a slide in the active window's view. Options are saved before the shape is
        /// built, so they are kept even if CreateOnSlide then throws.
        /// </summary>
        public static void RunWithDialog(Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");

            var options = LoadOrDefault();
            using (var form = new SchematicLoopArrowForm(options))
            {
                if (OfficeModalHelper.ShowDialog(form, null) != System.Windows.Forms.DialogResult.OK || form.ConfirmedOptions == null)
                    return;

                options = form.ConfirmedOptions;
                Save(options);
                var slide = (Slide)app.ActiveWindow.View.Slide;
                CreateOnSlide(slide, options);
            }
        }

        /// <summary>
        /// Returns 2 on success; if either half cannot be built it throws instead. The caller's
        /// options object is never changed, because a normalized clone is used.
        /// </summary>
        public static int CreateOnSlide(Slide slide, SchematicLoopArrowOptions options)
        {
            options = (options ?? new SchematicLoopArrowOptions()).Clone();
            options.Normalize();

            // Fallback slide size in points, used when the parent is not a Presentation or
            // PageSetup cannot be read; a read failure is ignored.
            float sw = 720f, sh = 540f;
            try
            {
                var pres = slide.Parent as Presentation;
                if (pres != null)
                {
                    sw = pres.PageSetup.SlideWidth;
                    sh = pres.PageSetup.SlideHeight;
                }
            }
            catch { }

            float w = (float)ImageArrangeService.CmToPoints(options.WidthCm);
            float h = (float)ImageArrangeService.CmToPoints(options.HeightCm);
            // Ring thickness is a percentage of the shorter side and the tip width scales with it.
            // For example, w=200 and h=100 points with ThicknessPct=8 give th=8; TipRatio=2 then
            // gives tip=16.
            float th = Math.Min(w, h) * (options.ThicknessPct / 100f);
            float tip = th * options.TipRatio;
            // Both halves share the slide centre, so the loop is always placed centred and never
            // at the current selection.
            float cx = sw * 0.5f, cy = sh * 0.5f;

            // The two geometry calls differ only in the boolean, which picks which half to build;
            // everything else is shared so the halves line up.
            var ptsA = SchematicLoopArrowGeometry.BuildHalfChevron(cx, cy, w, h, th, true, tip);
            var ptsB = SchematicLoopArrowGeometry.BuildHalfChevron(cx, cy, w, h, th, false, tip);
            var a = TryAddFreeform(slide, ptsA);
            var b = TryAddFreeform(slide, ptsB);

            // The result is all or nothing. Note that one half may already be on the slide when
            // this throws.
            if (a == null || b == null)
                throw new InvalidOperationException("环绕箭头生成失败，请调整宽高或厚度后再试。");

            // The gradient angles are 90 and 270, half a turn apart, so the colour flow runs the
            // same way round the loop on both halves.
            if (options.FlowGradient)
            {
                SchematicFancyArrowFill.ApplyRingSegmentFlow(a, options.FillOleRgb, 90f, true, 0.55f);
                SchematicFancyArrowFill.ApplyRingSegmentFlow(b, options.FillOleRgb, 270f, true, 0.55f);
            }
            else
            {
                SolidFill(a, options.FillOleRgb);
                SolidFill(b, options.FillOleRgb);
            }

            TagShape(a, "A");
            TagShape(b, "B");

            // Grouping uses the shape names that TagShape just set. If grouping fails, the two
            // shapes are left ungrouped.
            if (options.GroupResult)
            {
                try
                {
                    slide.Shapes.Range(new object[] { a.Name, b.Name }).Group();
                }
                catch { }
            }

            return 2;
        }

        /// <summary>
        /// Returns null instead of throwing, both when there are fewer than three points and when
        /// any COM call fails, so CreateOnSlide can report a single error.
        /// </summary>
        private static Shape TryAddFreeform(Slide slide, List<PointF> pts)
        {
            if (pts == null || pts.Count < 3) return null;
            try
            {
                dynamic d = slide;
                // The first point starts the path and each later point adds a straight segment.
                // ConvertToShape closes the outline into a filled polygon.
                dynamic builder = d.Shapes.BuildFreeform(MsoEditingCorner, pts[0].X, pts[0].Y);
                for (int i = 1; i < pts.Count; i++)
                    builder.AddNodes(MsoSegmentLine, 1, pts[i].X, pts[i].Y);
                return (Shape)builder.ConvertToShape();
            }
            catch { return null; }
        }

        /// <summary>
        /// -1 and 0 are the Office true and false values: the fill is turned on and made solid in
        /// the given OLE colour, and the outline is hidden.
        /// </summary>
        private static void SolidFill(Shape sh, int ole)
        {
            try
            {
                dynamic d = sh;
                d.Fill.Visible = -1;
                d.Fill.Solid();
                d.Fill.ForeColor.RGB = ole;
                d.Line.Visible = 0;
            }
            catch { }
        }

        /// <summary>
        /// Sets a fixed name, "LoopArrow_" plus the id, and adds the tag. A failure in either step
        /// is ignored.
        /// </summary>
        private static void TagShape(Shape sh, string id)
        {
            try
            {
                sh.Name = "LoopArrow_" + id;
                sh.Tags.Add(Tag, id);
            }
            catch { }
        }

        /// <summary>
        /// Starts from default options, so keys that are missing or fail to parse keep their
        /// defaults, and a later duplicate key overrides an earlier one.
        /// </summary>
        private static SchematicLoopArrowOptions LoadOrDefault()
        {
            var o = new SchematicLoopArrowOptions();
            try
            {
                if (!File.Exists(StorePath)) return o;
                foreach (var line in File.ReadAllLines(StorePath))
                {
                    // Splitting at the first '=' only keeps any '=' inside the value. A legacy
                    // OverlapRatio key is turned into ThicknessPct as 12 + ov*18, clamped to
                    // 10..22; for example, ov=0.5 gives 21.
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    var key = kv[0].Trim();
                    var val = kv[1].Trim();
                    if (key.Equals("WidthCm", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var wc))
                        o.WidthCm = wc;
                    else if (key.Equals("HeightCm", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var hc))
                        o.HeightCm = hc;
                    else if (key.Equals("ThicknessPct", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
                        o.ThicknessPct = t;
                    else if (key.Equals("TipRatio", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var tr))
                        o.TipRatio = tr;
                    else if (key.Equals("FillOleRgb", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out var c))
                        o.FillOleRgb = c;
                    else if (key.Equals("FlowGradient", StringComparison.OrdinalIgnoreCase) && bool.TryParse(val, out var fg))
                        o.FlowGradient = fg;
                    else if (key.Equals("OverlapRatio", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var ov))
                        o.ThicknessPct = Math.Max(10f, Math.Min(22f, 12f + ov * 18f));
                }
            }
            catch { }

            // Normalize runs before the cap below, so a normalized thickness of 21 is still cut
            // back to 8.
            o.Normalize();
            // 环绕箭头默认薄环：旧存储里较大的厚度（≥18）会呈大内圆，强制收回薄带宽。
            if (o.ThicknessPct >= 18f)
                o.ThicknessPct = 8f;
            return o;
        }

        /// <summary>
        /// Writes only six keys; GroupResult and OverlapRatio are not stored. FlowGradient is
        /// written as "True" or "False", which bool.TryParse reads back. Any I/O failure is
        /// ignored.
        /// </summary>
        private static void Save(SchematicLoopArrowOptions opt)
        {
            try
            {
                var dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllLines(StorePath, new[]
                {
                    "WidthCm=" + opt.WidthCm.ToString(CultureInfo.InvariantCulture),
                    "HeightCm=" + opt.HeightCm.ToString(CultureInfo.InvariantCulture),
                    "ThicknessPct=" + opt.ThicknessPct.ToString(CultureInfo.InvariantCulture),
                    "TipRatio=" + opt.TipRatio.ToString(CultureInfo.InvariantCulture),
                    "FillOleRgb=" + opt.FillOleRgb.ToString(CultureInfo.InvariantCulture),
                    "FlowGradient=" + opt.FlowGradient.ToString(CultureInfo.InvariantCulture),
                });
            }
            catch { }
        }
    }
}
