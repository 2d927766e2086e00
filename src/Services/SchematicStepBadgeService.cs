/*
 * Adds numbered round step badges to the PowerPoint shapes selected in the active window, one per
 * shape, counting up in selection order. RunWithDialog collects the targets, loads the last-used
 * options from a key=value text file under the user's application-data folder, and shows the
 * options form. Only when the form is confirmed does it save the chosen options and call Apply,
 * which draws the circles and tags each one. Apply can also be called directly with any shape
 * list. Shapes that already carry the badge tag are never collected, so running the command again
 * does not badge the badges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    internal static class SchematicStepBadgeService
    {
        /// <summary>
        /// Tag name whose value is the badge's number; CollectTargets uses it to recognise existing
        /// badges.
        /// </summary>
        internal const string TagStep = "EVNERIA_STEP_BADGE";
        private const int MsoShapeOval = 9;
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", "schematic-step-badge-options.txt");

        public static void RunWithDialog(Application? app)
        {
            if (app == null) throw new InvalidOperationException("PowerPoint 未就绪。");
            // Targets are gathered before the dialog, so an empty selection fails without showing
            // the form.
            var targets = CollectTargets(app);
            if (targets.Count == 0) throw new InvalidOperationException("请先选中至少一个对象。");
            var opt = LoadOrDefault();
            using var form = new SchematicStepBadgeForm(opt);
            if (OfficeModalHelper.ShowDialog(form) != DialogResult.OK || form.ConfirmedOptions == null) return;
            opt = form.ConfirmedOptions;
            Save(opt);
            Apply(targets, opt);
        }

        /// <summary>
        /// Returns how many badges were fully created; any shape whose COM calls throw is silently
        /// skipped.
        /// </summary>
        public static int Apply(IReadOnlyList<Shape> targets, SchematicStepBadgeOptions options)
        {
            options = (options ?? new SchematicStepBadgeOptions()).Clone();
            options.Normalize();
            // Converts millimetres to points at 72 points per inch, so 8 mm gives 8 × 72 / 25.4 ≈
            // 22.68 points.
            float d = options.DiameterMm * 72f / 25.4f;
            int done = 0;
            for (int k = 0; k < targets.Count; k++)
            {
                var sh = targets[k];
                if (sh == null) continue;
                try
                {
                    dynamic slide = sh.Parent;
                    float left = sh.Left, top = sh.Top, w = sh.Width, h = sh.Height;
                    float x = left, y = top;
                    // Corner 0 puts the badge at the shape's top-left, 1 at top-right, 2 at
                    // bottom-left and 3 at bottom-right. Any other value leaves it top-left.
                    switch (options.Corner)
                    {
                        case 0: break;
                        case 1: x = left + w - d; break;
                        case 2: y = top + h - d; break;
                        case 3: x = left + w - d; y = top + h - d; break;
                    }

                    dynamic fSh = slide.Shapes.AddShape(MsoShapeOval, x, y, d, d);
                    fSh.Fill.Solid();
                    fSh.Fill.ForeColor.RGB = options.FillOleRgb;
                    fSh.Line.Visible = 0;
                    // The number comes from the list index k, not from the done count, so a null
                    // or failed shape still uses up its number.
                    fSh.TextFrame.TextRange.Text = (options.StartNumber + k).ToString(CultureInfo.InvariantCulture);
                    fSh.TextFrame.TextRange.ParagraphFormat.Alignment = 2;
                    fSh.TextFrame.VerticalAnchor = 3;
                    fSh.TextFrame.TextRange.Font.Bold = -1;
                    // The font scales with the diameter but never drops below 8 points; a
                    // 22.68-point badge gets about 10.2 points.
                    fSh.TextFrame.TextRange.Font.Size = Math.Max(8, d * 0.45f);
                    fSh.TextFrame.TextRange.Font.Color.RGB = 0xFFFFFF;
                    fSh.Tags.Add(TagStep, (options.StartNumber + k).ToString(CultureInfo.InvariantCulture));
                    done++;
                }
                catch { }
            }
            return done;
        }

        private static List<Shape> CollectTargets(Application app)
        {
            var list = new List<Shape>();
            try
            {
                var sel = app.ActiveWindow.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone) return list;
                if (sel.ShapeRange != null)
                    for (int i = 1; i <= sel.ShapeRange.Count; i++)
                    {
                        var sh = sel.ShapeRange[i];
                        // If reading the tag throws, the shape is still treated as a new target.
                        try { if (!string.IsNullOrEmpty(sh.Tags[TagStep])) continue; } catch { }
                        list.Add(sh);
                    }
            }
            catch { }
            return list;
        }

        private static SchematicStepBadgeOptions LoadOrDefault()
        {
            var opt = new SchematicStepBadgeOptions();
            try
            {
                if (!File.Exists(StorePath)) return opt;
                foreach (var line in File.ReadAllLines(StorePath))
                {
                    // Splitting at the first '=' only keeps any later '=' inside the value.
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    var key = kv[0].Trim(); var v = kv[1].Trim();
                    // Keys match case-insensitively; unknown keys and unparsable values are
                    // ignored and leave the defaults in place.
                    if (key.Equals("StartNumber", StringComparison.OrdinalIgnoreCase) && int.TryParse(v, out int n)) opt.StartNumber = n;
                    else if (key.Equals("DiameterMm", StringComparison.OrdinalIgnoreCase) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float d)) opt.DiameterMm = d;
                    else if (key.Equals("Corner", StringComparison.OrdinalIgnoreCase) && int.TryParse(v, out int c)) opt.Corner = c;
                    else if (key.Equals("FillOleRgb", StringComparison.OrdinalIgnoreCase) && int.TryParse(v, out int rgb)) opt.FillOleRgb = rgb;
                }
            }
            catch { }
            // Normalize runs on both loaded and default options, so a missing or unreadable file
            // yields the same result as a fresh object.
            opt.Normalize();
            return opt;
        }

        private static void Save(SchematicStepBadgeOptions opt)
        {
            try
            {
                var dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir!);
                // Numbers are written with the invariant culture so that DiameterMm reads back in
                // LoadOrDefault, which parses it the same way; write failures are ignored.
                File.WriteAllLines(StorePath,
                    new[] { "StartNumber=" + opt.StartNumber.ToString(CultureInfo.InvariantCulture),
                        "DiameterMm=" + opt.DiameterMm.ToString(CultureInfo.InvariantCulture),
                        "Corner=" + opt.Corner.ToString(CultureInfo.InvariantCulture),
                        "FillOleRgb=" + opt.FillOleRgb.ToString(CultureInfo.InvariantCulture) });
            }
            catch { }
        }
    }
}
