/*
 * Draws a color legend on a PowerPoint slide: one square swatch per sampled fill color, each with
 * an optional text label, all optionally grouped. RunWithDialog finds the slide, samples colors
 * from the current selection, loads the saved options, and shows them in a dialog. Once the user
 * confirms, it saves the options and passes the slide, colors and options to Apply, which does all
 * the drawing. The options are stored as key=value lines in a per-user text file; LoadOrDefault
 * reads them and Save writes them, both using invariant culture so the numbers round-trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.ColorScheme;
using EVNERIA.UI;

namespace EVNERIA.Services
{
    internal static class SchematicLegendService
    {
        /// <summary>
        /// Tag key set on every created swatch and label; the value "swatch" or "label" tells the
        /// two kinds apart.
        /// </summary>
        internal const string TagLegend = "EVNERIA_LEGEND_BAR";

        /// <summary>
        /// Matches the Office enum values for a rectangle shape and horizontal text orientation,
        /// passed as plain ints to the late-bound calls.
        /// </summary>
        private const int MsoShapeRectangle = 1;
        private const int MsoTextOrientationHorizontal = 1;

        /// <summary>
        /// Lives under the roaming application-data folder, so the settings follow the user rather
        /// than the document.
        /// </summary>
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALVOFEN-LORVARA", "schematic-legend-options.txt");

        // -----------------------------------------------------------------
        // UI entry
        // -----------------------------------------------------------------
        public static void RunWithDialog(Application app)
        {
            if (app == null) throw new InvalidOperationException("PowerPoint 未就绪。");

            // Needs a slide before sampling, so nothing is sampled or shown when no slide is
            // available.
            Slide slide = GetActiveSlide(app);
            if (slide == null) throw new InvalidOperationException("请先打开一张幻灯片。");

            List<string> hexes;
            try
            {
                hexes = ColorSchemeApplier.SampleFromSelection(app, 12);
            }
            catch (Exception ex)
            {
                // Wraps any sampling failure as a selection hint, keeping the original message and
                // exception.
                throw new InvalidOperationException("请先选中带填充色的形状，再生成图例。" +
                                                    "\n" + ex.Message, ex);
            }

            if (hexes == null || hexes.Count == 0)
                throw new InvalidOperationException("选区未采到可用填充色。");

            var options = LoadOrDefault();

            // The dialog gets the color count along with the options.
            using (var dlg = new SchematicLegendForm(options, hexes.Count))
            {
                // Cancel or a missing confirmed result returns without saving or drawing.
                if (OfficeModalHelper.ShowDialog(dlg, null) != System.Windows.Forms.DialogResult.OK
                    || dlg.ConfirmedOptions == null)
                    return;

                options = dlg.ConfirmedOptions;
                // Saving runs before drawing, so confirmed options persist even if Apply throws.
                Save(options);
                Apply(slide, hexes, options);
            }
        }

        public static int Apply(Slide slide, IList<string> hexColors, SchematicLegendOptions options)
        {
            if (slide == null) throw new ArgumentNullException("slide");
            if (hexColors == null || hexColors.Count == 0)
                throw new InvalidOperationException("没有可绘制的颜色。");

            // Works on a clone so that Normalize never changes the caller's options object.
            options = (options ?? new SchematicLegendOptions()).Clone();
            options.Normalize();

            string[] labels = ParseLabels(options, hexColors.Count);

            float swatchPt = MmToPt(options.SwatchMm);
            float gapPt = MmToPt(options.GapMm);
            // Labels get a fixed 28 mm box (about 79.4 pt); without labels the width is zero, so
            // horizontal swatches sit closer together.
            float labelPt = options.ShowLabels ? MmToPt(28f) : 0f;
            float swatchH = MmToPt(6f);

            // Slide size comes from the presentation's page setup through dynamic COM access; the
            // legend's anchor is 8% in from the left and 82% down the slide.
            float slideW = (float)((dynamic)slide).Parent.PageSetup.SlideWidth;
            float slideH = (float)((dynamic)slide).Parent.PageSetup.SlideHeight;
            float margin = slideW * 0.08f;
            float topY = slideH * 0.82f;

            var created = new List<Shape>();
            dynamic shapes = slide.Shapes;

            for (int i = 0; i < hexColors.Count; i++)
            {
                float left, top;
                if (options.Orientation == SchematicLegendOrientation.Horizontal)
                {
                    // Each horizontal step is swatch + gap + label. With a 10 mm swatch and 2 mm
                    // gap, the third item (i = 2) starts at margin + 2·(28.35 + 5.67 + 79.37) ≈
                    // margin + 226.8 pt.
                    left = margin + i * (swatchPt + gapPt + labelPt);
                    top = topY;
                }
                else
                {
                    left = margin;
                    // Stacks upward: subtracting (count − 1) steps puts the last item at topY and
                    // earlier items above it. The step uses the larger of swatch size and label
                    // height.
                    top = topY + i * (Math.Max(swatchPt, swatchH) + gapPt)
                          - (hexColors.Count - 1) * (Math.Max(swatchPt, swatchH) + gapPt);
                }

                Shape swatch = shapes.AddShape(
                    MsoShapeRectangle, left, top, swatchPt, swatchPt);

                // Converted before the try, so a bad hex string gives gray instead of skipping the
                // styling.
                int rgb = HexToOle(hexColors[i]);
                try
                {
                    var f = (dynamic)swatch;
                    f.Fill.Solid();
                    f.Fill.ForeColor.RGB = rgb;
                    // -1 is the Office true value; it turns on a thin gray outline. Styling
                    // failures are ignored, and the shape is still kept and counted.
                    f.Line.Visible = -1;
                    f.Line.ForeColor.RGB = 0x666666;
                    f.Line.Weight = 0.75f;
                    swatch.Tags.Add(TagLegend, "swatch");
                }
                catch { /* noop */ }
                created.Add(swatch);

                if (options.ShowLabels)
                {
                    // The text box starts 1.5 mm right of the swatch. Its top is offset by half
                    // the height difference, which centers the 6 mm label on the swatch.
                    Shape label = shapes.AddTextbox(
                        MsoTextOrientationHorizontal,
                        left + swatchPt + MmToPt(1.5f),
                        top + (swatchPt - swatchH) * 0.5f,
                        labelPt,
                        swatchH);
                    try
                    {
                        var tr = (dynamic)label.TextFrame;
                        tr.TextRange.Text = labels[i];
                        tr.TextRange.Font.Size = 11f;
                        tr.TextRange.Font.Color.RGB = 0x333333;
                        // 0 is the Office false value: wrapping is off, so the label stays on one
                        // line.
                        tr.WordWrap = 0;
                        label.Tags.Add(TagLegend, "label");
                    }
                    catch { /* noop */ }
                    created.Add(label);
                }
            }

            // Grouping needs at least two shapes. If it fails, the shapes stay on the slide
            // ungrouped.
            if (options.GroupAll && created.Count >= 2)
            {
                try
                {
                    string[] names = new string[created.Count];
                    for (int i = 0; i < created.Count; i++) names[i] = created[i].Name;
                    shapes.Range(names).Group();
                }
                catch { /* noop */ }
            }

            // Reports how many colors were drawn, not how many shapes were created.
            return hexColors.Count;
        }

        // -----------------------------------------------------------------
        // Helpers + persistence
        // -----------------------------------------------------------------
        private static string[] ParseLabels(SchematicLegendOptions opt, int count)
        {
            var labels = new string[count];
            // Accepts ASCII and full-width commas and semicolons. Blank entries are dropped, so
            // "A,,B" yields two labels.
            string[] custom = (opt.LabelsCsv ?? string.Empty)
                .Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToArray();

            // Custom labels fill positions in order and extras are ignored; the rest are numbered
            // from 1. Example: "A, B" with three colors and prefix "Color" gives "A", "B", "Color
            // 3".
            for (int i = 0; i < count; i++)
            {
                labels[i] = i < custom.Length
                    ? custom[i]
                    : (opt.LabelPrefix + " " + (i + 1).ToString(CultureInfo.InvariantCulture));
            }
            return labels;
        }

        private static int HexToOle(string hex)
        {
            // Only the first six hex digits are read, after trimming spaces and any leading '#'.
            hex = (hex ?? string.Empty).Trim().TrimStart('#');
            int r, g, b;
            if (hex.Length >= 6
                && int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
                && int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
                && int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                return r | (g << 8) | (b << 16);
            // Inputs shorter than six characters or with non-hex digits fall back to mid gray.
            return 0x808080;
        }

        /// <summary>
        /// 72 points per inch and 25.4 mm per inch, so 6 mm ≈ 17.0 pt.
        /// </summary>
        private static float MmToPt(float mm) => mm * 72f / 25.4f;

        private static Slide GetActiveSlide(Application app)
        {
            try
            {
                // Prefers the first slide of the current selection; COM collections here are
                // 1-based.
                Selection sel = app.ActiveWindow.Selection;
                if (sel != null && sel.SlideRange != null && sel.SlideRange.Count >= 1)
                    return sel.SlideRange[1];
            }
            catch { }

            try
            {
                // Falls back to the slide shown in the active view, looked up by index. Any
                // failure here returns null.
                object view = app.ActiveWindow.View;
                int idx = (int)((dynamic)view).Slide.SlideIndex;
                return app.ActivePresentation.Slides[idx];
            }
            catch { return null; }
        }

        private static SchematicLegendOptions LoadOrDefault()
        {
            var o = new SchematicLegendOptions();
            try
            {
                if (!File.Exists(StorePath)) return o;
                foreach (var line in File.ReadAllLines(StorePath))
                {
                    // Splits only at the first '=', so values may themselves contain '='.
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    var k = kv[0].Trim();
                    var v = kv[1].Trim();
                    int i;
                    float f;
                    // Unknown keys and unparsable values are skipped, so those fields keep their
                    // defaults.
                    if (k.Equals("Orientation", StringComparison.OrdinalIgnoreCase) && int.TryParse(v, out i))
                        o.Orientation = (SchematicLegendOrientation)i;
                    else if (k.Equals("SwatchMm", StringComparison.OrdinalIgnoreCase) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                        o.SwatchMm = f;
                    else if (k.Equals("GapMm", StringComparison.OrdinalIgnoreCase) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                        o.GapMm = f;
                    else if (k.Equals("ShowLabels", StringComparison.OrdinalIgnoreCase))
                        o.ShowLabels = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
                    else if (k.Equals("GroupAll", StringComparison.OrdinalIgnoreCase))
                        o.GroupAll = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
                    else if (k.Equals("LabelPrefix", StringComparison.OrdinalIgnoreCase))
                        o.LabelPrefix = v;
                    else if (k.Equals("LabelsCsv", StringComparison.OrdinalIgnoreCase))
                        o.LabelsCsv = v;
                }
            }
            catch { }
            // Normalize runs even after a read error, so whatever was loaded before the failure is
            // still normalized.
            o.Normalize();
            return o;
        }

        private static void Save(SchematicLegendOptions opt)
        {
            try
            {
                var dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Replaces the whole file each time, writing numbers in invariant culture to match
                // the parsing in LoadOrDefault. Write errors are ignored.
                File.WriteAllLines(StorePath, new[]
                {
                    "Orientation=" + ((int)opt.Orientation).ToString(CultureInfo.InvariantCulture),
                    "SwatchMm=" + opt.SwatchMm.ToString(CultureInfo.InvariantCulture),
                    "GapMm=" + opt.GapMm.ToString(CultureInfo.InvariantCulture),
                    "ShowLabels=" + (opt.ShowLabels ? "1" : "0"),
                    "GroupAll=" + (opt.GroupAll ? "1" : "0"),
                    "LabelPrefix=" + (opt.LabelPrefix ?? string.Empty),
                    "LabelsCsv=" + (opt.LabelsCsv ?? string.Empty)
                });
            }
            catch { }
        }
    }
}
