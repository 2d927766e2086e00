/*
 * Adds a leader line and a caption text box beside each selected PowerPoint shape. RunWithDialog
 * collects the selection, loads the last-used options from a per-user text file, shows the options
 * dialog, saves the confirmed options and hands the shapes to Apply. Apply calls TryAddCallout
 * once per host. TryAddCallout turns the chosen direction into a unit vector, finds where that ray
 * leaves the host's bounding box, places the box beyond that point and draws the line to the box
 * edge. Generated lines, boxes and groups carry tags that IsCalloutDecor checks, so tagged
 * decorations are skipped whenever hosts are collected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using EVNERIA_Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    /// <summary>对选区的示意图/结构图添加带引出线的标注框（Tag 绑定，用于全选替换时跳过）。</summary>
    internal static class SchematicCalloutService
    {
        /// <summary>
        /// Set to "1" on every generated line, box and group; IsCalloutDecor needs this exact value
        /// to treat a shape as decoration.
        /// </summary>
        internal const string TagCallout = "EVNERIA_CALLOUT";
        /// <summary>
        /// Shared by one callout's line, box and group so they can be matched to one another.
        /// </summary>
        internal const string TagCalloutGid = "EVNERIA_CALLOUT_GID";
        /// <summary>
        /// Holds the host shape's Id as an invariant-culture string, linking the decoration back to
        /// the shape it annotates.
        /// </summary>
        internal const string TagCalloutHostId = "EVNERIA_CALLOUT_HOST_ID";
        /// <summary>
        /// Written only on the line and the box, with RoleLine or RoleBox; the group gets no role
        /// tag.
        /// </summary>
        internal const string TagCalloutRole = "EVNERIA_CALLOUT_ROLE";
        internal const string RoleLine = "line";
        internal const string RoleBox = "box";

        /// <summary>
        /// Office enumeration values passed as plain integers to late-bound line and fill
        /// properties.
        /// </summary>
        private const int MsoTextOrientationHorizontal = 1;
        private const int MsoArrowheadNone = 1;
        private const int MsoArrowheadTriangle = 2;
        private const int MsoArrowheadNarrow = 1;
        private const int MsoArrowheadWidthMedium = 2;
        private const int MsoFalse = 0;

        /// <summary>
        /// Per-user options file of Key=Value lines, written by Save and read by LoadOrDefault.
        /// </summary>
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALVOFEN-LORVARA",
            "schematic-callout-options.txt");

        /// <summary>
        /// Targets are collected before the dialog opens, so an empty or decoration-only selection
        /// fails without showing a dialog. Cancel, or a null confirmed result, leaves both the
        /// slide and the options file unchanged.
        /// </summary>
        public static void RunWithDialog(Application app)
        {
            if (app == null) throw new InvalidOperationException("PowerPoint 未就绪。");
            var targets = CollectTargets(app);
            if (targets.Count == 0)
                throw new InvalidOperationException("请先选中至少一个对象（勿选已生成的引出线/说明框）。");

            var defaults = LoadOrDefault();
            using (var dlg = new SchematicCalloutOptionsForm(defaults))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK || dlg.ConfirmedOptions == null)
                    return;

                var opt = dlg.ConfirmedOptions;
                // Options are saved before Apply runs, so they persist even when Apply then throws
                // because no callout could be added.
                Save(opt);
                Apply(targets, opt);
            }
        }

        /// <summary>
        /// Returns how many hosts got a callout. Null entries and tagged decorations are skipped
        /// silently, and a run that adds nothing throws instead of returning zero.
        /// </summary>
        public static int Apply(IReadOnlyList<EVNERIA_Shape> targets, SchematicCalloutOptions options)
        {
            if (targets == null || targets.Count == 0)
                throw new InvalidOperationException("请先选中至少一个对象。");
            if (options == null) throw new ArgumentNullException(nameof(options));
            // Called once here, so every host in this run uses the same normalised options.
            options.Normalize();

            int n = 0;
            foreach (var host in targets)
            {
                if (host == null || IsCalloutDecor(host)) continue;
                if (TryAddCallout(host, options))
                    n++;
            }

            if (n == 0)
                throw new InvalidOperationException("未能添加引出说明，请换一个可标注的对象再试。");
            return n;
        }

        /// <summary>
        /// Returns false instead of throwing, so Apply can move on to the next host.
        /// </summary>
        private static bool TryAddCallout(EVNERIA_Shape host, SchematicCalloutOptions opt)
        {
            Slide slide;
            // A host whose Parent is not a Slide makes the cast throw, and that host is skipped.
            try { slide = (Slide)host.Parent; }
            catch { return false; }
            if (slide == null) return false;

            GetDirectionUnit(opt.Direction, out var ux, out var uy);
            float len = (float)ImageArrangeService.CmToPoints(opt.LengthCm);
            var border = PointOnBorder(host, ux, uy);
            float boxW = EstimateBoxWidthPt(opt.Caption);
            // Box height is fixed at 28 points whatever the caption. The gap is added to the line
            // length before the box starts.
            float boxH = 28f;
            float gap = 6f;
            // The box centre sits beyond the border point by len + gap plus half the box along
            // each axis, so a straight direction leaves exactly len + gap to the near edge.
            // Example: direction Right, border (250,100), len 57, caption "ABCD" giving boxW 72:
            // cx = 250 + 57 + 6 + 36 = 349, cy = 100, bx = 313.
            float cx = border.X + ux * (len + gap + boxW * 0.5f);
            float cy = border.Y + uy * (len + gap + boxH * 0.5f);
            float bx = cx - boxW * 0.5f;
            float by = cy - boxH * 0.5f;

            // 引出线放在 PPT 坐标系（Points）。
            var start = border;
            // The end point is where the segment toward the box centre meets the box edge. In the
            // Right example above it is (313,100), so the line is 63 points long and stops at the
            // box.
            var end = PointTowardBox(start.X, start.Y, bx, by, boxW, boxH);

            // Short id shared by this callout's line, box and group: "CL" followed by the first
            // eight hex digits of a new GUID.
            string gid = "CL" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string hostId = host.Id.ToString(CultureInfo.InvariantCulture);

            EVNERIA_Shape line = null;
            EVNERIA_Shape box = null;
            try
            {
                dynamic slideObj = slide;
                line = (EVNERIA_Shape)slideObj.Shapes.AddLine(start.X, start.Y, end.X, end.Y);
                // The style and tag helpers swallow their own errors. A failure there leaves a
                // plain or untagged shape rather than triggering the rollback below.
                ApplyLineStyle(line, opt);
                TagDecor(line, gid, hostId, RoleLine);

                box = (EVNERIA_Shape)slideObj.Shapes.AddTextbox(MsoTextOrientationHorizontal, bx, by, boxW, boxH);
                ApplyBoxStyle(box, opt);
                TagDecor(box, gid, hostId, RoleBox);

                // Both shapes are already tagged, so if grouping fails the line and the box stay
                // separate but are still recognised as decoration.
                if (opt.GroupLineAndBox && line != null && box != null)
                {
                    try
                    {
                        // The range is looked up by shape names. Group returns the new group
                        // shape, which gets the marker, gid and host id but no role.
                        object range = slide.Shapes.Range(new object[] { line.Name, box.Name });
                        var grp = (EVNERIA_Shape)((dynamic)range).Group();
                        SetOrAddTag(grp, TagCallout, "1");
                        SetOrAddTag(grp, TagCalloutGid, gid);
                        SetOrAddTag(grp, TagCalloutHostId, hostId);
                    }
                    catch { /* 组合失败时保持两个独立对象 */ }
                }

                return true;
            }
            catch
            {
                // Reached when adding either shape fails. Whatever was already created is deleted
                // so no half-made callout remains; a failure to delete is ignored.
                try { if (line != null) line.Delete(); } catch { }
                try { if (box != null) box.Delete(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Sets a solid line with no start arrowhead, and an end arrowhead only when EndArrow is
        /// set. Any property error silently stops the remaining settings.
        /// </summary>
        private static void ApplyLineStyle(EVNERIA_Shape line, SchematicCalloutOptions opt)
        {
            try
            {
                dynamic ln = line.Line;
                ln.Weight = opt.LineWeightPt;
                ln.ForeColor.RGB = opt.LineColorOleRgb;
                ln.DashStyle = 1; // msoLineSolid
                ln.BeginArrowheadStyle = MsoArrowheadNone;
                if (opt.EndArrow)
                {
                    ln.EndArrowheadStyle = MsoArrowheadTriangle;
                    ln.EndArrowheadLength = MsoArrowheadNarrow;
                    ln.EndArrowheadWidth = MsoArrowheadWidthMedium;
                }
                else
                {
                    ln.EndArrowheadStyle = MsoArrowheadNone;
                }
            }
            catch { /* 主题线型接口差异 */ }
        }

        /// <summary>
        /// Sets the caption at 12 points in the chosen text colour, turns on wrapping and shape
        /// auto-fit, and hides the fill and border. The inner try blocks let each optional setting
        /// fail without skipping the others.
        /// </summary>
        private static void ApplyBoxStyle(EVNERIA_Shape box, SchematicCalloutOptions opt)
        {
            try
            {
                box.TextFrame.TextRange.Text = opt.Caption;
                box.TextFrame.TextRange.Font.Size = 12f;
                box.TextFrame.TextRange.Font.Color.RGB = opt.TextColorOleRgb;
                try
                {
                    dynamic tf = box.TextFrame;
                    // -1 is the Office true value.
                    tf.WordWrap = -1;
                    tf.AutoSize = 1;
                }
                catch { }
                try { dynamic fill = box.Fill; fill.Visible = MsoFalse; } catch { }
                try { dynamic border = box.Line; border.Visible = MsoFalse; } catch { }
            }
            catch { }
        }

        /// <summary>
        /// A failed tag write is absorbed inside SetOrAddTag, so the remaining tags are still
        /// attempted.
        /// </summary>
        private static void TagDecor(EVNERIA_Shape shape, string gid, string hostId, string role)
        {
            try
            {
                SetOrAddTag(shape, TagCallout, "1");
                SetOrAddTag(shape, TagCalloutGid, gid);
                SetOrAddTag(shape, TagCalloutHostId, hostId);
                SetOrAddTag(shape, TagCalloutRole, role);
            }
            catch { /* Tags 不可写 */ }
        }

        /// <summary>
        /// Tries a plain Add first. If that throws, it deletes any tag whose name matches ignoring
        /// case and adds the tag again. A second failure is ignored, leaving the tag unset or
        /// unchanged.
        /// </summary>
        private static void SetOrAddTag(EVNERIA_Shape shape, string name, string value)
        {
            try
            {
                shape.Tags.Add(name, value);
            }
            catch
            {
                try
                {
                    for (int i = 1; i <= shape.Tags.Count; i++)
                    {
                        if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                        {
                            shape.Tags.Delete(name);
                            break;
                        }
                    }
                    shape.Tags.Add(name, value);
                }
                catch { }
            }
        }

        /// <summary>
        /// Rough width of 14 points per character plus 16, clamped to the range 48 to 220. Example:
        /// "ABCD" gives 72. An empty or null caption counts as two characters, giving 44, which is
        /// raised to 48. Twenty characters give 296, which is cut to 220.
        /// </summary>
        private static float EstimateBoxWidthPt(string text)
        {
            int len = string.IsNullOrEmpty(text) ? 2 : text.Length;
            return Math.Max(48f, Math.Min(220f, 14f * len + 16f));
        }

        /// <summary>方向在 PPT 坐标系中的单位向量（Y 向下为正）。</summary>
        private static void GetDirectionUnit(SchematicCalloutDirection dir, out float ux, out float uy)
        {
            // Diagonals use 0.7071, about one over root two, so every vector has a length near 1.
            // Any value not listed, including an out-of-range integer read from the options file,
            // falls to the default up-right vector.
            switch (dir)
            {
                case SchematicCalloutDirection.Right: ux = 1f; uy = 0f; break;
                case SchematicCalloutDirection.BottomRight: ux = 0.7071f; uy = 0.7071f; break;
                case SchematicCalloutDirection.Bottom: ux = 0f; uy = 1f; break;
                case SchematicCalloutDirection.BottomLeft: ux = -0.7071f; uy = 0.7071f; break;
                case SchematicCalloutDirection.Left: ux = -1f; uy = 0f; break;
                case SchematicCalloutDirection.TopLeft: ux = -0.7071f; uy = -0.7071f; break;
                case SchematicCalloutDirection.Top: ux = 0f; uy = -1f; break;
                default: ux = 0.7071f; uy = -0.7071f; break;
            }
        }

        /// <summary>从对象中心沿方向射线与边界矩形求交。</summary>
        private static PointF PointOnBorder(EVNERIA_Shape host, float ux, float uy)
        {
            // Example: Left 100, Top 50, Width 200, Height 100 with the down-right vector gives
            // centre (200,100), tX = 100/0.7071 ≈ 141.4 and tY = 50/0.7071 ≈ 70.7. The smaller t
            // wins, so the point is (250,150) on the bottom edge.
            float cx = host.Left + host.Width * 0.5f;
            float cy = host.Top + host.Height * 0.5f;
            float halfW = host.Width * 0.5f;
            float halfH = host.Height * 0.5f;
            // A zero vector would make both distances infinite, so the midpoint of the right edge
            // is returned instead.
            if (Math.Abs(ux) < 1e-4f && Math.Abs(uy) < 1e-4f)
                return new PointF(cx + halfW, cy);

            // An axis the ray does not move along gets an infinite distance, so the other axis
            // decides where the ray exits.
            float tX = Math.Abs(ux) < 1e-4f ? float.PositiveInfinity : halfW / Math.Abs(ux);
            float tY = Math.Abs(uy) < 1e-4f ? float.PositiveInfinity : halfH / Math.Abs(uy);
            float t = Math.Min(tX, tY);
            return new PointF(cx + ux * t, cy + uy * t);
        }

        /// <summary>从起点指向方框中心的连线与方框边缘的交点。</summary>
        private static PointF PointTowardBox(float x0, float y0, float boxLeft, float boxTop, float boxW, float boxH)
        {
            float boxCx = boxLeft + boxW * 0.5f;
            float boxCy = boxTop + boxH * 0.5f;
            // Works from the box centre back toward the start point, using the same ray exit test
            // as PointOnBorder. Example: start (0,0) and a 60 by 28 box at left 70, top -14 give
            // centre (100,0), direction (1,0), t = 30 and end (70,0) on the left edge.
            float dx = boxCx - x0;
            float dy = boxCy - y0;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // A start within one point of the box centre has no usable direction, so the centre
            // itself is returned.
            if (len < 1f) return new PointF(boxCx, boxCy);
            dx /= len;
            dy /= len;
            float halfW = boxW * 0.5f;
            float halfH = boxH * 0.5f;
            float tX = Math.Abs(dx) < 1e-4f ? float.PositiveInfinity : halfW / Math.Abs(dx);
            float tY = Math.Abs(dy) < 1e-4f ? float.PositiveInfinity : halfH / Math.Abs(dy);
            float t = Math.Min(tX, tY);
            return new PointF(boxCx - dx * t, boxCy - dy * t);
        }

        /// <summary>
        /// Filters the helper's selection list, dropping null shapes and tagged decorations.
        /// </summary>
        private static List<EVNERIA_Shape> CollectTargets(Application app)
        {
            var selected = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            var list = new List<EVNERIA_Shape>();
            foreach (var s in selected)
            {
                if (s == null || IsCalloutDecor(s)) continue;
                list.Add(s);
            }
            return list;
        }

        private static bool IsCalloutDecor(EVNERIA_Shape shape)
        {
            try
            {
                // Tag names are compared ignoring case, but the value must be exactly "1". A shape
                // whose tags cannot be read counts as a host, not as decoration.
                for (int i = 1; i <= shape.Tags.Count; i++)
                {
                    if (string.Equals(shape.Tags.Name(i), TagCallout, StringComparison.OrdinalIgnoreCase)
                        && shape.Tags.Value(i) == "1")
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Starts from the options type's defaults and overwrites only keys that parse. Lines
        /// without '=', or with nothing before it, are skipped; unknown keys and bad numbers are
        /// ignored; a later duplicate key wins. The caption's backslash-n escape is turned back
        /// into a newline. A read error keeps whatever was parsed before it.
        /// </summary>
        private static SchematicCalloutOptions LoadOrDefault()
        {
            var o = new SchematicCalloutOptions();
            try
            {
                if (!File.Exists(StorePath)) return o;
                foreach (var line in File.ReadAllLines(StorePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    if (key.Equals("Direction", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dir))
                        o.Direction = (SchematicCalloutDirection)dir;
                    else if (key.Equals("LengthCm", StringComparison.OrdinalIgnoreCase)
                        && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var len))
                        o.LengthCm = len;
                    else if (key.Equals("Caption", StringComparison.OrdinalIgnoreCase))
                        o.Caption = val.Replace("\\n", "\n");
                    else if (key.Equals("LineWeightPt", StringComparison.OrdinalIgnoreCase)
                        && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var lw))
                        o.LineWeightPt = lw;
                    else if (key.Equals("LineColorOleRgb", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lc))
                        o.LineColorOleRgb = lc;
                    else if (key.Equals("TextColorOleRgb", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tc))
                        o.TextColorOleRgb = tc;
                    else if (key.Equals("EndArrow", StringComparison.OrdinalIgnoreCase))
                        o.EndArrow = val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
                    else if (key.Equals("GroupLineAndBox", StringComparison.OrdinalIgnoreCase))
                        o.GroupLineAndBox = val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            // Runs on both the loaded and the default path, so the dialog always receives options
            // that passed through the same normalising step.
            o.Normalize();
            return o;
        }

        /// <summary>
        /// Writes the same eight keys that LoadOrDefault reads, with numbers in invariant culture
        /// and booleans as 1 or 0. Carriage returns are dropped and newlines are stored as a
        /// backslash-n escape so the caption fits on one line. Errors are swallowed, so a failed
        /// write never stops the callout from being added.
        /// </summary>
        private static void Save(SchematicCalloutOptions opt)
        {
            try
            {
                opt.Normalize();
                string dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllLines(StorePath, new[]
                {
                    "Direction=" + ((int)opt.Direction).ToString(CultureInfo.InvariantCulture),
                    "LengthCm=" + opt.LengthCm.ToString(CultureInfo.InvariantCulture),
                    "Caption=" + (opt.Caption ?? string.Empty).Replace("\r", string.Empty).Replace("\n", "\\n"),
                    "LineWeightPt=" + opt.LineWeightPt.ToString(CultureInfo.InvariantCulture),
                    "LineColorOleRgb=" + opt.LineColorOleRgb.ToString(CultureInfo.InvariantCulture),
                    "TextColorOleRgb=" + opt.TextColorOleRgb.ToString(CultureInfo.InvariantCulture),
                    "EndArrow=" + (opt.EndArrow ? "1" : "0"),
                    "GroupLineAndBox=" + (opt.GroupLineAndBox ? "1" : "0")
                });
            }
            catch { }
        }

        /// <summary>
        /// Plain coordinate pair in points, used by the geometry helpers.
        /// </summary>
        private struct PointF
        {
            public float X;
            public float Y;
            public PointF(float x, float y) { X = x; Y = y; }
        }
    }
}
