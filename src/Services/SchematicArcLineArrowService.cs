/*
 * Draws a curved arrow (a circular arc with an arrowhead at its final sampled end) in two ways: as
 * a GDI+ preview inside a rectangle, or as a shape on the active PowerPoint slide. RunWithDialog
 * loads options saved in a key=value text file under the user's application data folder and shows
 * a modal form. It saves the confirmed options and then calls CreateOnSlide. The preview and the
 * slide shape both work on a normalized clone of the options and sample the arc the same way:
 * SweepDeg/2 either side of angle 90, with at least 24 segments.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    internal static class SchematicArcLineArrowService
    {
        /// <summary>
        /// The options file is read by LoadOrDefault and overwritten by Save, with one key=value
        /// pair per line.
        /// </summary>
        private static readonly string StorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", "schematic-arc-line-arrow-options.txt");
        /// <summary>
        /// These are integer values of Office enumerations, passed as plain ints because the shape
        /// calls below are late-bound through dynamic.
        /// </summary>
        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;
        private const int MsoArrowheadTriangle = 2;
        private const int MsoArrowheadNarrow = 1;
        private const int MsoArrowheadWidthMedium = 2;
        private const string Tag = "EVNERIA_ARC_LINE_ARROW";

        public static void RunWithDialog(PowerPointApp app)
        {
            // Without a slide in the active view, the method throws before any dialog is shown.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            var initial = LoadOrDefault();
            using (var form = new UI.SchematicArcLineArrowForm(initial))
            {
                // Cancelling, or a form with no confirmed options, returns without saving or
                // drawing anything. Save runs before creation, so the chosen options persist even
                // if creating the shape throws.
                if (UI.OfficeModalHelper.ShowDialog(form) != DialogResult.OK || form.ConfirmedOptions == null) return;
                var opt = form.ConfirmedOptions;
                Save(opt);
                CreateOnSlide((PowerPoint.Slide)app.ActiveWindow.View.Slide, opt);
            }
        }

        public static void DrawPreview(Graphics g, RectangleF box, SchematicArcLineArrowOptions options, Color lineColor)
        {
            // Boxes narrower or shorter than 16 pixels draw nothing.
            if (g == null || box.Width < 16f || box.Height < 16f) return;
            options = (options ?? new SchematicArcLineArrowOptions()).Clone();
            options.Normalize();
            // RadiusCm is mapped linearly so that 1 gives 0.22 and 20 gives 0.42 of the shorter
            // box side; for example, 10.5 gives 0.22 + 0.20 × 0.5 = 0.32.
            float ratio = 0.22f + 0.20f * ((options.RadiusCm - 1f) / 19f);
            float radius = Math.Min(box.Width, box.Height) * ratio;
            float cx = box.X + box.Width * 0.5f;
            // The centre sits slightly below the box middle.
            float cy = box.Y + box.Height * 0.52f;
            float startCw = -options.SweepDeg * 0.5f;
            float endCw = options.SweepDeg * 0.5f;
            // There is one segment per 3 degrees, with a floor of 24: a sweep of 180 gives 60
            // segments (61 points), and a sweep of 60 gives 24.
            int segs = Math.Max(24, (int)(options.SweepDeg / 3f));
            var points = new PointF[segs + 1];
            for (int i = 0; i <= segs; i++)
            {
                float t = i / (float)segs;
                float cw = startCw + (endCw - startCw) * t;
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, radius, cw + 90f, out float x, out float y);
                points[i] = new PointF(x, y);
            }
            float w = Math.Max(1.2f, options.WeightPt * 0.85f);
            using (var pen = new Pen(lineColor, w))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // A tension of 0.5 smooths the polyline into a cardinal spline through the
                // samples.
                g.DrawCurve(pen, points, 0.5f);
            }
            var end = points[points.Length - 1];
            // The direction is taken from the point three samples back rather than the adjacent
            // one, which gives a steadier tangent at the arc's end. Math.Max only guards very
            // short arrays.
            var prev = points[Math.Max(0, points.Length - 4)];
            float ux = end.X - prev.X;
            float uy = end.Y - prev.Y;
            float len = (float)Math.Sqrt(ux * ux + uy * uy);
            // A near-zero direction vector cannot be normalized, so the arrowhead is skipped.
            if (len < 0.01f) return;
            ux /= len;
            uy /= len;
            // Rotating the unit direction by 90 degrees gives the axis along which the triangle's
            // base spreads.
            float px = -uy;
            float py = ux;
            // The head is at least 10 px long and 5 px half-wide. For example, a pen width of 2
            // gives 10 and 5, because the floors win, while a width of 3 gives 12.6 and 6.6.
            float head = Math.Max(10f, w * 4.2f);
            float half = Math.Max(5f, w * 2.2f);
            var baseCenter = new PointF(end.X - ux * head, end.Y - uy * head);
            var arrow = new[]
            {
                end,
                new PointF(baseCenter.X + px * half, baseCenter.Y + py * half),
                new PointF(baseCenter.X - px * half, baseCenter.Y - py * half)
            };
            using (var brush = new SolidBrush(lineColor)) g.FillPolygon(brush, arrow);
        }


        public static PowerPoint.Shape CreateOnSlide(PowerPoint.Slide slide, SchematicArcLineArrowOptions options)
        {
            options = (options ?? new SchematicArcLineArrowOptions()).Clone();
            options.Normalize();
            // These are fallback slide dimensions in points, used when the parent presentation's
            // page setup cannot be read. Any failure there is ignored.
            float slideW = 720f;
            float slideH = 540f;
            try
            {
                if (slide.Parent is PowerPoint.Presentation pres)
                {
                    slideW = pres.PageSetup.SlideWidth;
                    slideH = pres.PageSetup.SlideHeight;
                }
            }
            catch { }

            float radius = (float)ImageArrangeService.CmToPoints(options.RadiusCm);
            // The radius is capped at 42% of the shorter slide side; on the 720×540 fallback slide
            // that is 226.8 points.
            float maxR = Math.Min(slideW, slideH) * 0.42f;
            if (radius > maxR) radius = maxR;
            float cx = slideW * 0.5f;
            float cy = slideH * 0.5f;
            var pts = SampleArcPoints(cx, cy, radius, options.SweepDeg);
            if (pts == null || pts.Length < 2) throw new InvalidOperationException("弯箭头路径采样失败。");

            PowerPoint.Shape shape;
            try
            {
                dynamic dynSlide = slide;
                // Builds a polyline through the samples, using corner nodes and straight segments.
                // Smoothness comes only from the sample density.
                var freeform = dynSlide.Shapes.BuildFreeform(MsoEditingCorner, pts[0].X, pts[0].Y);
                for (int i = 1; i < pts.Length; i++) freeform.AddNodes(MsoSegmentLine, MsoEditingCorner, pts[i].X, pts[i].Y);
                shape = (PowerPoint.Shape)freeform.ConvertToShape();
            }
            catch
            {
                // If the freeform path fails, an autoshape of the listed type is added instead. It
                // is 2r wide and r tall, spanning cx − r to cx + r horizontally and starting at cy
                // − r/2 vertically.
                dynamic dynSlide = slide;
                var tmp = dynSlide.Shapes.AddShape(48, cx - radius, cy - radius * 0.5f, radius * 2f, radius);
                shape = (PowerPoint.Shape)tmp;
            }

            try
            {
                // Styling errors are swallowed, so the shape is still returned even if it is only
                // partly formatted.
                dynamic dyn = shape;
                dyn.Fill.Visible = 0;
                dyn.Line.Visible = -1;
                dyn.Line.ForeColor.RGB = options.LineOleRgb;
                dyn.Line.Weight = options.WeightPt;
                dyn.Line.EndArrowheadStyle = MsoArrowheadTriangle;
                dyn.Line.EndArrowheadLength = MsoArrowheadNarrow;
                dyn.Line.EndArrowheadWidth = MsoArrowheadWidthMedium;
                dyn.Line.BeginArrowheadStyle = 1;
                shape.Name = "ArcLineArrow";
                shape.Tags.Add(Tag, "1");
            }
            catch { }
            return shape;
        }


        private static PointF[] SampleArcPoints(float cx, float cy, float radius, float sweepDeg)
        {
            // Uses the same sampling as DrawPreview, but in slide points around the slide centre.
            float startCw = -sweepDeg * 0.5f;
            float endCw = sweepDeg * 0.5f;
            int segs = Math.Max(24, (int)(sweepDeg / 3f));
            var pts = new PointF[segs + 1];
            for (int i = 0; i <= segs; i++)
            {
                float t = i / (float)segs;
                float cw = startCw + (endCw - startCw) * t;
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, radius, cw + 90f, out float x, out float y);
                pts[i] = new PointF(x, y);
            }
            return pts;
        }

        /// <summary>
        /// Starts from default options and overrides each recognized key that parses. Unknown keys
        /// and unparsable values are ignored, and a repeated key keeps its last value. A missing
        /// file, or an exception while reading, leaves whatever was set so far, which is then
        /// passed through Normalize.
        /// </summary>
        private static SchematicArcLineArrowOptions LoadOrDefault()
        {
            var o = new SchematicArcLineArrowOptions();
            try
            {
                if (!File.Exists(StorePath)) return o;
                foreach (var line in File.ReadAllLines(StorePath))
                {
                    // Splitting only at the first '=' keeps any later '=' characters inside the
                    // value.
                    var pair = line.Split(new[] { '=' }, 2);
                    if (pair.Length != 2) continue;
                    var key = pair[0].Trim();
                    var val = pair[1].Trim();
                    // Floats are parsed with the invariant culture, matching how Save writes them,
                    // so a decimal point reads the same under any locale.
                    if (key.Equals("RadiusCm", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) o.RadiusCm = r;
                    else if (key.Equals("SweepDeg", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) o.SweepDeg = s;
                    else if (key.Equals("WeightPt", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float w)) o.WeightPt = w;
                    else if (key.Equals("LineOleRgb", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int ole)) o.LineOleRgb = ole;
                }
            }
            catch { }
            o.Normalize();
            return o;
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the whole file. Any I/O failure is silently
        /// ignored, so the options simply go unsaved.
        /// </summary>
        private static void Save(SchematicArcLineArrowOptions opt)
        {
            try
            {
                var dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllLines(StorePath, new[]
                {
                    "RadiusCm=" + opt.RadiusCm.ToString(CultureInfo.InvariantCulture),
                    "SweepDeg=" + opt.SweepDeg.ToString(CultureInfo.InvariantCulture),
                    "WeightPt=" + opt.WeightPt.ToString(CultureInfo.InvariantCulture),
                    "LineOleRgb=" + opt.LineOleRgb.ToString(CultureInfo.InvariantCulture)
                });
            }
            catch { }
        }
    }
}
