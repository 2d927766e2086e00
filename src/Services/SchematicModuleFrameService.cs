/*
 * Places a grid of coloured rounded-rectangle cards, each with a title, centred on a slide, and
 * remembers the settings between runs. RunWithDialog finds the current slide, loads saved options
 * from a key=value text file, shows the options dialog, saves the confirmed options, and calls
 * Apply. Apply derives the rows and columns from the layout and centres the whole block on the
 * slide. Each card gets a hue shifted evenly around the colour wheel, a darker outline, white bold
 * centred text and a tag, and the cards can then be grouped. Almost every COM step is wrapped so
 * that one failure only skips that styling step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;

namespace EVNERIA.Services
{
    /// <summary>示意图模块卡：批量圆角矩形 + 标题，按色相依次配色。</summary>
    internal static class SchematicModuleFrameService
    {
        /// <summary>
        /// Tag key set to "1" on every card this service creates.
        /// </summary>
        internal const string TagModule = "EVNERIA_MODULE_FRAME";
        private const int MsoShapeRoundedRectangle = 5;
        private const int MsoFalse = 0;
        private const int PpPlaceholderTypeTitle = 1;
        /// <summary>
        /// Settings file shared by LoadOrDefault and Save. It sits in the same folder as the other
        /// schematic option files.
        /// </summary>
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALVOFEN-LORVARA", "schematic-module-frame-options.txt");

        /// <summary>
        /// Options are saved before Apply runs, so they are kept even if building the cards fails.
        /// </summary>
        public static void RunWithDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null) throw new InvalidOperationException("PowerPoint 未就绪。");
            Slide slide = GetActiveSlide(app);
            if (slide == null) throw new InvalidOperationException("请先打开一张幻灯片。");

            SchematicModuleFrameOptions opt = LoadOrDefault();
            using (SchematicModuleFrameForm dlg = new SchematicModuleFrameForm(opt))
            {
                if (OfficeModalHelper.ShowDialog(dlg, null) != DialogResult.OK || dlg.ConfirmedOptions == null)
                    return;
                opt = dlg.ConfirmedOptions;
                Save(opt);
                Apply(slide, opt);
            }
        }

        /// <summary>
        /// Works on a normalized clone, so the caller's options object is untouched. Returns the
        /// number of cards added, which is always options.Count when no AddShape call throws.
        /// </summary>
        public static int Apply(Slide slide, SchematicModuleFrameOptions options)
        {
            if (slide == null) throw new ArgumentNullException("slide");
            options = (options ?? new SchematicModuleFrameOptions()).Clone();
            options.Normalize();

            float cardWPt = MmToPt(options.CardWidthMm);
            float cardHPt = MmToPt(options.CardHeightMm);
            float gapPt = MmToPt(options.GapMm);
            // Column layout is one column and Row layout is one row of Count cards; any other
            // layout uses Columns.
            int cols = options.Layout == SchematicModuleFrameLayout.Column ? 1
                : options.Layout == SchematicModuleFrameLayout.Row ? options.Count
                : options.Columns;
            // Rows round up, so a partial last row is allowed. For example, Count=5 with Columns=3
            // gives 2 rows, with 2 cards in the last row.
            int rows = (int)Math.Ceiling(options.Count / (double)cols);
            // Gaps only fall between cards, hence cols-1 and rows-1. Three 50 mm cards with 5 mm
            // gaps give about 3*141.7 + 2*14.2 = 453.5 points.
            float totalW = cols * cardWPt + Math.Max(0, cols - 1) * gapPt;
            float totalH = rows * cardHPt + Math.Max(0, rows - 1) * gapPt;
            float slideW = (float)((dynamic)slide).Parent.PageSetup.SlideWidth;
            float slideH = (float)((dynamic)slide).Parent.PageSetup.SlideHeight;
            // Centres the block. If it is larger than the slide, the origin goes negative and the
            // cards spill past the edges.
            float originL = (slideW - totalW) * 0.5f;
            float originT = (slideH - totalH) * 0.5f;

            List<Shape> created = new List<Shape>();
            for (int i = 0; i < options.Count; i++)
            {
                // Cards fill row by row: index i sits at column i % cols and row i / cols.
                int col = i % cols;
                int row = i / cols;
                float left = originL + col * (cardWPt + gapPt);
                float top = originT + row * (cardHPt + gapPt);

                Shape shp = ((dynamic)slide).Shapes.AddShape(MsoShapeRoundedRectangle, left, top, cardWPt, cardHPt);
                try
                {
                    // Adjustment 1 sets the corner rounding. Shapes that expose no adjustments
                    // keep their default corners.
                    if (shp.Adjustments.Count >= 1)
                        shp.Adjustments[1] = options.Corner;
                }
                catch { }

                // The hue steps evenly over 360 degrees, so Count=4 gives shifts of 0, 90, 180 and
                // 270. The Math.Max guard keeps a Count of 0 from dividing by zero.
                int baseOle = ShiftHueOle(options.BaseFillOleRgb, i * (360f / Math.Max(options.Count, 1)));
                try
                {
                    dynamic shape = shp;
                    shape.Fill.Visible = -1;
                    shape.Fill.Solid();
                    shape.Fill.ForeColor.RGB = baseOle;
                    shape.Line.Visible = -1;
                    // The outline is the fill colour darkened by 35%, drawn 1.25 points wide.
                    shape.Line.ForeColor.RGB = DarkenOle(baseOle, 0.35f);
                    shape.Line.Weight = 1.25f;
                }
                catch { }

                // With numbering on, prefix "Module" gives "Module 1", "Module 2", and so on; with
                // it off, every card shows the same prefix.
                string title = options.NumberedTitles
                    ? options.TitlePrefix + " " + (i + 1).ToString(CultureInfo.InvariantCulture)
                    : options.TitlePrefix;
                try
                {
                    dynamic textFrame = shp.TextFrame;
                    textFrame.TextRange.Text = title;
                    // 2 centres the paragraph and 3 anchors the text in the middle vertically.
                    // 0xFFFFFF is white in OLE colour order too.
                    textFrame.TextRange.ParagraphFormat.Alignment = 2;
                    textFrame.VerticalAnchor = 3;
                    textFrame.TextRange.Font.Size = 14f;
                    textFrame.TextRange.Font.Bold = -1;
                    textFrame.TextRange.Font.Color.RGB = 0xFFFFFF;
                }
                catch { }
                try { shp.Tags.Add(TagModule, "1"); } catch { }
                created.Add(shp);
            }

            // Grouping needs at least two shapes. A failed group leaves the cards loose but still
            // counted.
            if (options.GroupAll && created.Count >= 2)
            {
                try
                {
                    string[] names = new string[created.Count];
                    for (int i = 0; i < created.Count; i++) names[i] = created[i].Name;
                    ((dynamic)slide).Shapes.Range(names).Group();
                }
                catch { }
            }
            return created.Count;
        }

        /// <summary>
        /// Prefers the first slide in the selection's range (COM indexes start at 1). It falls back
        /// to the view's current slide index, and returns null if both fail.
        /// </summary>
        private static Slide GetActiveSlide(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            try
            {
                Selection sel = app.ActiveWindow.Selection;
                if (sel != null && sel.SlideRange != null && sel.SlideRange.Count >= 1)
                    return sel.SlideRange[1];
            }
            catch { }
            try
            {
                dynamic view = app.ActiveWindow.View;
                int index = (int)view.Slide.SlideIndex;
                return app.ActivePresentation.Slides[index];
            }
            catch { return null; }
        }

        /// <summary>
        /// 72 points per inch over 25.4 mm per inch, so 50 mm gives about 141.7 points.
        /// </summary>
        private static float MmToPt(float mm) { return mm * 72f / 25.4f; }

        /// <summary>
        /// Keeps the original colour when the hue shift reports failure.
        /// </summary>
        private static int ShiftHueOle(int ole, float delta)
        {
            int shifted;
            return SchematicAssetHueRecolorService.TryShiftOleRgbPublic(ole, delta, out shifted) ? shifted : ole;
        }

        /// <summary>
        /// Scales each channel by 1 - amount and truncates. With amount 0.35, a channel of 200
        /// becomes 130.
        /// </summary>
        private static int DarkenOle(int ole, float amount)
        {
            System.Drawing.Color c = SchematicAssetHueRecolorService.ColorFromOle(ole);
            int r = (int)(c.R * (1f - amount));
            int g = (int)(c.G * (1f - amount));
            int b = (int)(c.B * (1f - amount));
            return SchematicAssetHueRecolorService.ColorToOle(System.Drawing.Color.FromArgb(r, g, b));
        }

        /// <summary>
        /// Keys that are missing or fail to parse keep their defaults, and a later duplicate key
        /// overrides an earlier one. Normalize runs last, including on Layout values cast straight
        /// from any integer.
        /// </summary>
        private static SchematicModuleFrameOptions LoadOrDefault()
        {
            SchematicModuleFrameOptions opt = new SchematicModuleFrameOptions();
            try
            {
                if (!File.Exists(StorePath)) return opt;
                string[] lines = File.ReadAllLines(StorePath);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Splitting at the first '=' keeps any '=' inside the value, which matters for
                    // TitlePrefix.
                    string[] kv = lines[i].Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    string key = kv[0].Trim();
                    string val = kv[1].Trim();
                    int n;
                    if (key.Equals("Count", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out n)) { opt.Count = n; continue; }
                    if (key.Equals("Layout", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out n)) { opt.Layout = (SchematicModuleFrameLayout)n; continue; }
                    if (key.Equals("Columns", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out n)) { opt.Columns = n; continue; }
                    float f;
                    if (key.Equals("CardWidthMm", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) { opt.CardWidthMm = f; continue; }
                    if (key.Equals("CardHeightMm", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) { opt.CardHeightMm = f; continue; }
                    if (key.Equals("GapMm", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) { opt.GapMm = f; continue; }
                    if (key.Equals("BaseFillOleRgb", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) { opt.BaseFillOleRgb = n; continue; }
                    // Booleans are true for "1" or "true" in any case, and any other value reads
                    // as false.
                    if (key.Equals("NumberedTitles", StringComparison.OrdinalIgnoreCase)) { opt.NumberedTitles = val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase); continue; }
                    if (key.Equals("GroupAll", StringComparison.OrdinalIgnoreCase)) { opt.GroupAll = val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase); continue; }
                    // The value is trimmed, so leading or trailing spaces in a saved prefix are
                    // lost on reload.
                    if (key.Equals("TitlePrefix", StringComparison.OrdinalIgnoreCase)) opt.TitlePrefix = val;
                }
            }
            catch { }
            opt.Normalize();
            return opt;
        }

        /// <summary>
        /// Booleans are written as 1 or 0 to match the loader, and a null TitlePrefix is written as
        /// empty. Any I/O failure is ignored.
        /// </summary>
        private static void Save(SchematicModuleFrameOptions opt)
        {
            try
            {
                string dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllLines(StorePath, new[]
                {
                    "Count=" + opt.Count.ToString(CultureInfo.InvariantCulture),
                    "Layout=" + ((int)opt.Layout).ToString(CultureInfo.InvariantCulture),
                    "Columns=" + opt.Columns.ToString(CultureInfo.InvariantCulture),
                    "CardWidthMm=" + opt.CardWidthMm.ToString(CultureInfo.InvariantCulture),
                    "CardHeightMm=" + opt.CardHeightMm.ToString(CultureInfo.InvariantCulture),
                    "GapMm=" + opt.GapMm.ToString(CultureInfo.InvariantCulture),
                    "BaseFillOleRgb=" + opt.BaseFillOleRgb.ToString(CultureInfo.InvariantCulture),
                    "NumberedTitles=" + (opt.NumberedTitles ? "1" : "0"),
                    "GroupAll=" + (opt.GroupAll ? "1" : "0"),
                    "TitlePrefix=" + (opt.TitlePrefix ?? string.Empty)
                });
            }
            catch { }
        }
    }
}
