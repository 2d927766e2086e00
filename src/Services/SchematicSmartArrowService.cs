/*
 * Builds arrows out of freeform shapes on a PowerPoint slide, either as a new arrow or as a
 * replacement for a tagged arrow the user has selected, and keeps the last confirmed options in a
 * per-user Key=Value text file. RunWithDialog asks TryResolveEditTarget whether the selection is
 * an existing arrow, otherwise takes saved options and the slide centre, shows the options form,
 * then calls Save, CreateAt and finally deletes the old shapes. CreateAt may first take a
 * centre-line from the selection (TryGetSelectionSpine tries ribbon, curve, line and node readers
 * in turn), turns the options into polygons, and adds, tags and fills one freeform per polygon.
 * Every piece and any group carry the same group-id tag, which is how a later edit finds and
 * removes the whole arrow. Most COM reads sit in empty catches, so a failing property leaves a
 * default value or a false result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;
using EVNERIA.UI;

namespace EVNERIA.Services
{
    /// <summary>智能箭头：在幻灯片上生成、就地编辑箭头，并保存上次使用的参数。</summary>
    internal static class SchematicSmartArrowService
    {
        /// <summary>
        /// Office enum values used in late-bound calls: the editing and segment kinds are passed to
        /// BuildFreeform and AddNodes, and the three type ids are compared against Shape.Type.
        /// </summary>
        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;
        private const int MsoShapeGroup = 6;
        private const int MsoShapeLine = 9;
        private const int MsoShapeSmartArt = 24;

        /// <summary>
        /// Settings file under the roaming application-data folder, overwritten by Save and read
        /// back by LoadOrDefault, one Key=Value line per option.
        /// </summary>
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALVOFEN-LORVARA", "schematic-smart-arrow-options.txt");

        /// <summary>
        /// Dialog entry point: needs an active window whose view shows a slide, otherwise it throws
        /// before anything is read or drawn.
        /// </summary>
        public static void RunWithDialog(PowerPoint.Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            var slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
            // Fallback slide size in points, used when the page setup cannot be read; the default
            // centre is then (360, 270).
            float w = 720f;
            float h = 540f;
            try
            {
                var pres = slide.Parent as PowerPoint.Presentation;
                if (pres != null)
                {
                    w = pres.PageSetup.SlideWidth;
                    h = pres.PageSetup.SlideHeight;
                }
            }
            catch
            {
            }

            var defaultCx = w * 0.5f;
            var defaultCy = h * 0.5f;

            // When the selection is a tagged arrow, its stored options, centre and group id are
            // reused so the new arrow takes the old one's place, and doomed lists the shapes to
            // remove afterwards.
            bool editing = TryResolveEditTarget(app, slide, out var opt, out var rCx, out var rCy, out var rGid, out var doomed);
            if (!editing)
            {
                // New arrow: last saved options, the slide centre, and a null group id so CreateAt
                // generates a fresh one.
                opt = LoadOrDefault();
                rCx = defaultCx;
                rCy = defaultCy;
                rGid = null;
            }

            using (var dlg = new SchematicSmartArrowForm(opt, app, editing))
            {
                // Cancelling, or a form that returns no options, exits before anything is saved,
                // drawn or deleted.
                if (OfficeModalHelper.ShowDialog(dlg, null) != DialogResult.OK || dlg.ConfirmedOptions == null)
                {
                    return;
                }

                opt = dlg.ConfirmedOptions;
                // Options are saved before drawing, so they are remembered even when CreateAt
                // throws, for example on a missing selection path.
                Save(opt);
                // Passing rGid gives the new pieces the old arrow's group id; the deletion below
                // uses the doomed list gathered before creation, so the new shapes are not in it.
                CreateAt(app, slide, opt, rCx, rCy, rGid);
                if (doomed != null && doomed.Count > 0)
                {
                    // The old arrow is deleted only after the dialog is confirmed. Cancelling
                    // leaves it untouched. Deletion happens after creation, so a path taken from
                    // the selection still finds the selected arrow, and if creation fails the old
                    // arrow stays.
                    DeleteShapes(doomed);
                }
            }
        }

        /// <summary>
        /// Dialog-free creation at the slide centre, with the same 720x540 fallback size; returns
        /// the number of freeform pieces added.
        /// </summary>
        public static int CreateOnSlide(PowerPoint.Application app, PowerPoint.Slide slide, SchematicSmartArrowOptions options)
        {
            float w = 720f;
            float h = 540f;
            try
            {
                var pres = slide.Parent as PowerPoint.Presentation;
                if (pres != null)
                {
                    w = pres.PageSetup.SlideWidth;
                    h = pres.PageSetup.SlideHeight;
                }
            }
            catch
            {
            }

            return CreateAt(app, slide, options, w * 0.5f, h * 0.5f);
        }

        /// <summary>
        /// Overload with no group id, so a new one is generated for this arrow.
        /// </summary>
        public static int CreateAt(PowerPoint.Application app, PowerPoint.Slide slide, SchematicSmartArrowOptions options, float cx, float cy)
        {
            return CreateAt(app, slide, options, cx, cy, null);
        }

        /// <summary>
        /// Core builder; returns how many pieces were added, which can be 0 without an exception
        /// when every freeform build fails.
        /// </summary>
        public static int CreateAt(PowerPoint.Application app, PowerPoint.Slide slide, SchematicSmartArrowOptions options, float cx, float cy, string gid)
        {
            // Works on a normalized copy, so the caller's object is not changed when ThicknessPct
            // is overwritten below.
            options = (options ?? new SchematicSmartArrowOptions()).Clone();
            options.Normalize();

            if (string.IsNullOrEmpty(gid))
            {
                // Fresh group id: "SA" followed by the first 10 hex digits of a new GUID.
                gid = "SA" + Guid.NewGuid().ToString("N").Substring(0, 10);
            }

            List<PointF> spine = null;
            if (options.PathKind == SmartArrowPathKind.FromSelection)
            {
                // The selection is read at this moment, which is why RunWithDialog must not delete
                // the selected arrow before calling here.
                if (!TryGetSelectionSpine(app, out spine, out var selectedWidthPt))
                {
                    throw new InvalidOperationException("「从选区路径」需要先选中一条线、连接线、自由曲线或填充条带形状。");
                }

                // Only the filled-ribbon reader reports a width; the curve, line and node readers
                // leave it 0, so this branch runs only for ribbons wider than 0.75 pt.
                if (selectedWidthPt > 0.75f && spine.Count >= 2)
                {
                    // Bounding box of the spine: bw and bx hold the smallest and largest X, by and
                    // bY the smallest and largest Y.
                    float bw = float.MaxValue, bx = float.MinValue, by = float.MaxValue, bY = float.MinValue;
                    foreach (PointF p in spine)
                    {
                        bw = Math.Min(bw, p.X);
                        bx = Math.Max(bx, p.X);
                        by = Math.Min(by, p.Y);
                        bY = Math.Max(bY, p.Y);
                    }

                    // Thickness becomes a percentage of the shorter box side, floored at 8 pt.
                    // Example: box 200 x 50 pt and ribbon width 10 pt give span 50 and 20%, inside
                    // 6–36, so ThicknessPct becomes 20; a width of 30 pt gives 60% and the option
                    // is left as it was.
                    float span = Math.Max(8f, Math.Min(bx - bw, bY - by));
                    float selectedPct = selectedWidthPt / span * 100f;
                    if (selectedPct >= 6f && selectedPct <= 36f)
                    {
                        options.ThicknessPct = selectedPct;
                    }
                }
            }

            // spine is null unless the path comes from the selection; an empty result stops
            // creation before any shape is added.
            List<List<PointF>> polys = SchematicSmartArrowGeometry.BuildPolygons(options, cx, cy, spine);
            if (polys == null || polys.Count == 0)
            {
                throw new InvalidOperationException("未能生成箭头几何，请调整路径或粗细后再试。");
            }

            List<string> names = new List<string>();
            List<PointF> flowSpine = null;
            // Cycle paths get no flow spine; ApplyFlowGradient handles RingCycle by rotation, and
            // StadiumCycle, with a null spine, falls through to the per-segment gradient.
            if (options.PathKind != SmartArrowPathKind.StadiumCycle &&
                options.PathKind != SmartArrowPathKind.RingCycle)
            {
                flowSpine = SchematicSmartArrowGeometry.BuildSpine(options, cx, cy, spine);
            }

            for (int i = 0; i < polys.Count; i++)
            {
                // A polygon with fewer than 3 points, or one whose build fails, is skipped, but i
                // still counts it, so gradient angles follow the polygon index rather than the
                // count of shapes actually added.
                var sh = TryAddFreeform(slide, polys[i]);
                if (sh == null)
                {
                    continue;
                }

                // Random name with 8 hex digits, used below to address all the pieces in a single
                // Range call for grouping.
                string sName = "SmartArrow_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                try
                {
                    sh.Name = sName;
                }
                catch
                {
                }

                // Every piece carries the full options, group id and centre, so selecting any
                // single piece is enough for TryResolveEditTarget to reopen the arrow.
                SchematicSmartArrowTagStore.SaveOnShape(sh, options, gid, cx, cy);
                if (options.FlowGradient)
                {
                    ApplyFlowGradient(sh, options, flowSpine, i, polys.Count);
                }
                else
                {
                    SolidFill(sh, options.FillOleRgb);
                }

                names.Add(sName);
            }

            // Grouping needs at least two pieces; the group is tagged too, so CollectByGid matches
            // it directly, and a failed grouping leaves the loose pieces in place.
            if (options.GroupResult && names.Count > 1)
            {
                try
                {
                    var gr = slide.Shapes.Range(names.ToArray()).Group();
                    SchematicSmartArrowTagStore.SaveOnShape(gr, options, gid, cx, cy);
                }
                catch
                {
                }
            }

            // Counts freeform pieces only; the group container is not included.
            return names.Count;
        }

        /// <summary>检测活动选区是否载有本技能标签，若有则加载该箭头的参数以便就地编辑。</summary>
        private static bool TryResolveEditTarget(
            PowerPoint.Application app,
            PowerPoint.Slide slide,
            out SchematicSmartArrowOptions opt,
            out float cx,
            out float cy,
            out string gid,
            out List<PowerPoint.Shape> doomed)
        {
            // All outputs start cleared, so any false return leaves opt and doomed null and the
            // caller falls back to saved options.
            opt = null;
            cx = 0f;
            cy = 0f;
            gid = null;
            doomed = null;
            try
            {
                var sel = app?.ActiveWindow?.Selection;
                if (sel == null || sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    return false;
                }

                PowerPoint.Shape target = null;
                try
                {
                    // Only the first shape of the selection is examined.
                    target = sel.ShapeRange[1];
                }
                catch
                {
                    return false;
                }

                try
                {
                    // For a group, tags are read from its first child; if reading Type or
                    // GroupItems fails, the group itself is tried instead.
                    dynamic seg = target;
                    if ((int)seg.Type == MsoShapeGroup && seg.GroupItems != null && seg.GroupItems.Count >= 1)
                    {
                        target = (PowerPoint.Shape)seg.GroupItems[1];
                    }
                }
                catch
                {
                }

                // Untagged shapes make this a new-arrow run rather than an edit.
                if (!SchematicSmartArrowTagStore.TryLoadFromShape(target, out opt, out gid, out cx, out cy))
                {
                    return false;
                }

                doomed = new List<PowerPoint.Shape>();
                if (!string.IsNullOrEmpty(gid))
                {
                    // Gathers every top-level shape or group on the slide that belongs to this
                    // arrow, so all its pieces are replaced together.
                    CollectByGid(slide, gid, doomed);
                }

                // When the group id is empty or matched nothing, the selected shape itself is the
                // one to delete.
                if (doomed.Count == 0)
                {
                    try
                    {
                        doomed.Add(sel.ShapeRange[1]);
                    }
                    catch
                    {
                    }
                }

                // Editing requires both restored options and at least one shape to remove.
                return opt != null && doomed.Count > 0;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>按组 ID 在幻灯片中收集所有属于同一组的箭头片段 / 编组容器。</summary>
        private static void CollectByGid(PowerPoint.Slide slide, string gid, List<PowerPoint.Shape> dst)
        {
            try
            {
                // Walks top-level shapes from the highest index down; each shape is read on its
                // own, so one failing index only skips that shape.
                for (int i = slide.Shapes.Count; i >= 1; i--)
                {
                    PowerPoint.Shape sh;
                    try
                    {
                        sh = slide.Shapes[i];
                    }
                    catch
                    {
                        continue;
                    }

                    // A directly tagged shape is added without inspecting its children.
                    if (HasGid(sh, gid))
                    {
                        dst.Add(sh);
                        continue;
                    }

                    try
                    {
                        dynamic d = sh;
                        // A group counts when any one of its direct children carries the id; the
                        // whole group is added once, so deleting it also removes children that
                        // carry no tag.
                        if ((int)d.Type == MsoShapeGroup)
                        {
                            int n = (int)d.GroupItems.Count;
                            for (int j = 1; j <= n; j++)
                            {
                                if (HasGid(d.GroupItems[j], gid))
                                {
                                    dst.Add(sh);
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private static bool HasGid(PowerPoint.Shape sh, string gid)
        {
            // An empty id never matches, which keeps CollectByGid from treating untagged shapes as
            // members.
            if (sh == null || string.IsNullOrEmpty(gid))
            {
                return false;
            }

            try
            {
                PowerPoint.Tags tags = sh.Tags;
                for (int i = 1; i <= tags.Count; i++)
                {
                    // Tag names are compared ignoring case, while the id value must match exactly.
                    if (!string.Equals(tags.Name(i), "EVNERIA_SMART_ARROW_GID", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (string.Equals(tags.Value(i), gid, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        private static void DeleteShapes(List<PowerPoint.Shape> shapes)
        {
            if (shapes == null)
            {
                return;
            }

            // Each shape is deleted inside its own try, so a shape that is already gone does not
            // stop the rest from being removed.
            foreach (var s in shapes)
            {
                try
                {
                    s.Delete();
                }
                catch
                {
                }
            }
        }

        /// <summary>在选区中取路径最长的一个形状作为骨架，并按步长加密后返回。</summary>
        public static bool TryGetSelectionSpine(PowerPoint.Application app, out List<PointF> spine, out float thicknessPt)
        {
            spine = null;
            thicknessPt = 0f;

            try
            {
                var sel = app?.ActiveWindow?.Selection;
                if (sel == null || sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    return false;
                }

                PowerPoint.ShapeRange range;
                try
                {
                    range = sel.ShapeRange;
                }
                catch
                {
                    return false;
                }

                int count = 0;
                try
                {
                    count = range.Count;
                }
                catch
                {
                    return false;
                }

                List<PointF> best = null;
                float bestLength = 0f;
                float bestThickness = 0f;
                for (int i = 1; i <= count; i++)
                {
                    PowerPoint.Shape sh;
                    try
                    {
                        sh = range[i];
                    }
                    catch
                    {
                        continue;
                    }

                    // Only shapes yielding at least two points are ranked; with equal lengths the
                    // earlier shape wins because the comparison is strict.
                    if (TryExtractSpineFromShape(sh, out var candidate, out var candidateThickness) &&
                        candidate != null && candidate.Count >= 2)
                    {
                        float len = PolylineLength(candidate);
                        if (len > bestLength)
                        {
                            bestLength = len;
                            best = candidate;
                            bestThickness = candidateThickness;
                        }
                    }
                }

                if (best == null || best.Count < 2)
                {
                    return false;
                }

                // Step choice: paths with 24 or more points are resampled every 5 pt, sparser ones
                // every 2.5 pt; DensifySpine floors the step at 2, so both values pass through
                // unchanged.
                float step = best.Count >= 24 ? 5f : 2.5f;
                spine = DensifySpine(best, step);
                thicknessPt = bestThickness;
                return spine.Count >= 2;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Convenience overload that discards the ribbon width.
        /// </summary>
        public static bool TryGetSelectionSpine(PowerPoint.Application app, out List<PointF> spine)
        {
            return TryGetSelectionSpine(app, out spine, out _);
        }

        /// <summary>
        /// Readers are tried in a fixed order, filled ribbon centre-line, smooth curve sampling,
        /// line or connector ends, then raw nodes; the first that yields a path wins, and only the
        /// ribbon reader sets thicknessPt.
        /// </summary>
        private static bool TryExtractSpineFromShape(PowerPoint.Shape sh, out List<PointF> spine, out float thicknessPt)
        {
            spine = null;
            thicknessPt = 0f;
            if (sh == null)
            {
                return false;
            }

            if (LineRibbonBuilder.TryExtractCenterPathFromFilledRibbon(sh, out var center, out var ribbonWidth))
            {
                spine = ToPointFs(center);
                thicknessPt = ribbonWidth;
                return spine.Count >= 2;
            }

            if (TrySampleSmoothCurveSpine(sh, out spine) && spine.Count >= 2)
            {
                return true;
            }

            if (TryGetLineOrConnectorEnds(sh, out var begin, out var end))
            {
                // A line whose nodes give three or more points keeps those bends; otherwise only
                // the two ends are used.
                if (TrySampleShapeNodes(sh, out var nodePts) && nodePts.Count >= 3)
                {
                    spine = nodePts;
                    return true;
                }

                spine = new List<PointF> { begin, end };
                return true;
            }

            if (TrySampleShapeNodes(sh, out spine) && spine.Count >= 2)
            {
                return true;
            }

            return false;
        }

        private static bool TrySampleSmoothCurveSpine(PowerPoint.Shape sh, out List<PointF> spine)
        {
            spine = null;
            try
            {
                // Chord is the shorter side of the shape, at least 24 pt, and stays 36 when the
                // size cannot be read.
                float chord = 36f;
                try
                {
                    chord = Math.Max(24f, Math.Min(sh.Width, sh.Height));
                }
                catch
                {
                }

                // The validated open-path sampler is tried first, and its second result is
                // discarded.
                if (ShapeCurvePathSampler.TryBuildValidatedOpenPathPolyline(sh, chord, out var pts, out _) &&
                    pts != null && pts.Count >= 2)
                {
                    spine = ToPointFs(pts);
                    return true;
                }

                // Fallback sampling step is 6% of the chord, clamped to 2–5 pt. Example: a 100 x
                // 40 shape gives chord 40 and step 2.4; a 200 x 300 shape gives chord 200, then
                // 12, clamped to 5.
                float chordStep = Math.Max(2f, Math.Min(5f, chord * 0.06f));
                if (ShapeCurvePathSampler.TrySampleOpenPath(sh, chordStep, out pts) && pts != null && pts.Count >= 2)
                {
                    spine = ToPointFs(pts);
                    return true;
                }
            }
            catch
            {
                spine = null;
            }

            return false;
        }

        private static bool TryGetLineOrConnectorEnds(PowerPoint.Shape sh, out PointF begin, out PointF end)
        {
            begin = default(PointF);
            end = default(PointF);
            try
            {
                dynamic d = sh;
                int typeId = (int)d.Type;
                // Only these two type ids are read as begin/end segments; every other type returns
                // false here and goes on to node sampling.
                if (typeId == MsoShapeLine || typeId == MsoShapeSmartArt)
                {
                    try
                    {
                        float bx = (float)d.Line.BeginX;
                        float by = (float)d.Line.BeginY;
                        float ex = (float)d.Line.EndX;
                        float ey = (float)d.Line.EndY;
                        begin = new PointF(bx, by);
                        end = new PointF(ex, ey);
                        // Ends closer than 1 pt count as degenerate, so the node fallback below is
                        // tried instead.
                        if (Dist(begin, end) >= 1f)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }

                    if (TrySampleShapeNodes(sh, out var nodePts) && nodePts.Count >= 2)
                    {
                        begin = nodePts[0];
                        end = nodePts[nodePts.Count - 1];
                        // The first and last node stand in for the ends and must also be at least
                        // 1 pt apart.
                        return Dist(begin, end) >= 1f;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool TrySampleShapeNodes(PowerPoint.Shape sh, out List<PointF> spine)
        {
            spine = null;
            try
            {
                dynamic d = sh;
                dynamic nodes = d.Nodes;
                int n = (int)nodes.Count;
                if (n < 2)
                {
                    return false;
                }

                spine = new List<PointF>(n);
                for (int i = 1; i <= n; i++)
                {
                    // Each node's Points array is read at [1,1] and [1,2] as its x and y.
                    dynamic nd = nodes[i].Points;
                    float x = nd[1, 1];
                    float y = nd[1, 2];
                    // A node within 0.35 pt of the previous kept point is dropped, so repeated
                    // nodes do not create zero-length steps.
                    if (spine.Count > 0 && Dist(spine[spine.Count - 1], new PointF(x, y)) < 0.35f)
                    {
                        continue;
                    }

                    spine.Add(new PointF(x, y));
                }

                return spine.Count >= 2;
            }
            catch
            {
                spine = null;
                return false;
            }
        }

        /// <summary>
        /// Keeps the first point, then splits each segment into ceil(length / max(2, step)) equal
        /// parts and appends each part's end. Example: a 12 pt segment with step 5 gives 3 parts,
        /// adding points 4, 8 and 12 pt along; a zero-length segment still adds one duplicate. Null
        /// or empty input returns an empty list.
        /// </summary>
        private static List<PointF> DensifySpine(List<PointF> src, float step)
        {
            var dst = new List<PointF>();
            if (src == null || src.Count == 0)
            {
                return dst;
            }

            dst.Add(src[0]);
            for (int i = 1; i < src.Count; i++)
            {
                PointF a = src[i - 1];
                PointF b = src[i];
                float d = Dist(a, b);
                int sub = Math.Max(1, (int)Math.Ceiling(d / Math.Max(2f, step)));
                for (int k = 1; k <= sub; k++)
                {
                    float t = k / (float)sub;
                    dst.Add(new PointF(
                        a.X + (b.X - a.X) * t,
                        a.Y + (b.Y - a.Y) * t));
                }
            }

            return dst;
        }

        /// <summary>
        /// Sum of segment lengths; a list with fewer than two points gives 0.
        /// </summary>
        private static float PolylineLength(List<PointF> pts)
        {
            float s = 0f;
            for (int i = 1; i < pts.Count; i++)
            {
                s += Dist(pts[i - 1], pts[i]);
            }

            return s;
        }

        private static float Dist(PointF a, PointF b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Converts the tuple points returned by the ribbon and curve helpers into PointF.
        /// </summary>
        private static List<PointF> ToPointFs(List<(float X, float Y)> src)
        {
            var dst = new List<PointF>(src.Count);
            foreach (var p in src)
            {
                dst.Add(new PointF(p.X, p.Y));
            }

            return dst;
        }

        private static PowerPoint.Shape TryAddFreeform(PowerPoint.Slide slide, List<PointF> pts)
        {
            // At least three points are needed to make a fillable outline; shorter lists return
            // null and CreateAt skips them.
            if (pts == null || pts.Count < 3)
            {
                return null;
            }

            try
            {
                dynamic sl = slide;
                // Late-bound freeform build: a corner node at the first point, then a straight
                // segment with a corner node to each following point.
                dynamic ffObj = sl.Shapes.BuildFreeform(MsoEditingCorner, pts[0].X, pts[0].Y);
                for (int i = 1; i < pts.Count; i++)
                {
                    ffObj.AddNodes(MsoSegmentLine, MsoEditingCorner, pts[i].X, pts[i].Y);
                }

                return (PowerPoint.Shape)ffObj.ConvertToShape();
            }
            catch
            {
                return null;
            }
        }

        private static void ApplyFlowGradient(
            PowerPoint.Shape sh,
            SchematicSmartArrowOptions options,
            List<PointF> spine,
            int segmentIndex,
            int segmentCount)
        {
            // Ring petals each get a tangential gradient. Example: 4 divisions and rotation 0 give
            // 90° petals, so petal 1 is centred at 135° and its gradient angle is 225°.
            if (options.PathKind == SmartArrowPathKind.RingCycle)
            {
                float seg = 360f / Math.Max(1, options.RingDivisions);
                float segCenter = options.RotationDeg + segmentIndex * seg + seg * 0.5f;
                // 顺时针：每瓣切向 = 法向 + 90°。
                SchematicFancyArrowFill.ApplyAlongPathFlow(sh, options.FillOleRgb, segCenter + 90f, true, 0.52f);
                return;
            }

            // Along-path mode uses a single angle for the whole path, taken from its spine.
            if (options.GradientKind == SmartArrowGradientKind.AlongPath && spine != null && spine.Count >= 2)
            {
                float pathAngle = SchematicSmartArrowGeometry.ComputePathAngleDeg(spine);
                SchematicFancyArrowFill.ApplyAlongPathFlow(sh, options.FillOleRgb, pathAngle, true, 0.52f);
                return;
            }

            // Remaining cases spread start angles evenly from 90°. Example: 3 pieces get 90°, 210°
            // and 330°.
            float startAngle = 90f + segmentIndex * (360f / Math.Max(1, segmentCount));
            SchematicFancyArrowFill.ApplyRingSegmentFlow(sh, options.FillOleRgb, startAngle, true, 0.55f);
        }

        private static void SolidFill(PowerPoint.Shape sh, int ole)
        {
            try
            {
                dynamic d = sh;
                // -1 and 0 are the Office true and false values; the fill is switched on and the
                // outline is hidden, so only the solid colour shows.
                d.Fill.Visible = -1;
                d.Fill.Solid();
                d.Fill.ForeColor.RGB = ole;
                d.Line.Visible = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts from constructor defaults; a missing file returns those defaults straight away.
        /// </summary>
        private static SchematicSmartArrowOptions LoadOrDefault()
        {
            var o = new SchematicSmartArrowOptions();
            try
            {
                if (!File.Exists(StorePath))
                {
                    return o;
                }

                foreach (var line in File.ReadAllLines(StorePath))
                {
                    // Splits on the first '=' only, so a value may itself contain '='; lines
                    // without '=' are ignored.
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length != 2)
                    {
                        continue;
                    }

                    var k = kv[0].Trim();
                    var v = kv[1].Trim();
                    // Keys match ignoring case; an unknown key or an unparsable value leaves the
                    // default, and a key that repeats later in the file overwrites the earlier
                    // value.
                    if (k.Equals("PathKind", StringComparison.OrdinalIgnoreCase) &&
                        Enum.TryParse(v, true, out SmartArrowPathKind pk))
                    {
                        o.PathKind = pk;
                        continue;
                    }

                    if (k.Equals("HeadKind", StringComparison.OrdinalIgnoreCase) &&
                        Enum.TryParse(v, true, out SmartArrowHeadKind h))
                    {
                        o.HeadKind = h;
                        continue;
                    }

                    if (k.Equals("TailKind", StringComparison.OrdinalIgnoreCase) &&
                        Enum.TryParse(v, true, out SmartArrowTailKind th))
                    {
                        o.TailKind = th;
                        continue;
                    }

                    // Floats are parsed with the invariant culture, matching the way Save writes
                    // them, so a file written under a comma-decimal locale still reads back.
                    if (k.Equals("LengthCm", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float lc))
                    {
                        o.LengthCm = lc;
                        continue;
                    }

                    if (k.Equals("BendCm", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float bc))
                    {
                        o.BendCm = bc;
                        continue;
                    }

                    if (k.Equals("SweepDeg", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float sw))
                    {
                        o.SweepDeg = sw;
                        continue;
                    }

                    if (k.Equals("ThicknessPct", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float tp))
                    {
                        o.ThicknessPct = tp;
                        continue;
                    }

                    if (k.Equals("HeadScale", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float hs))
                    {
                        o.HeadScale = hs;
                        continue;
                    }

                    if (k.Equals("TailScale", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float ts))
                    {
                        o.TailScale = ts;
                        continue;
                    }

                    if (k.Equals("Taper", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float tr))
                    {
                        o.Taper = tr;
                        continue;
                    }

                    if (k.Equals("UseAbsoluteWidth", StringComparison.OrdinalIgnoreCase) &&
                        bool.TryParse(v, out bool ua))
                    {
                        o.UseAbsoluteWidth = ua;
                        continue;
                    }

                    if (k.Equals("StartWidthPt", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float swp))
                    {
                        o.StartWidthPt = swp;
                        continue;
                    }

                    if (k.Equals("EndWidthPt", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float ewp))
                    {
                        o.EndWidthPt = ewp;
                        continue;
                    }

                    if (k.Equals("ArrowWidenPt", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float awp))
                    {
                        o.ArrowWidenPt = awp;
                        continue;
                    }

                    if (k.Equals("PathFineness", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(v, out int pf))
                    {
                        o.PathFineness = pf;
                        continue;
                    }

                    if (k.Equals("ReverseDirection", StringComparison.OrdinalIgnoreCase) &&
                        bool.TryParse(v, out bool rv))
                    {
                        o.ReverseDirection = rv;
                        continue;
                    }

                    if (k.Equals("FillOleRgb", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(v, out int fr))
                    {
                        o.FillOleRgb = fr;
                        continue;
                    }

                    if (k.Equals("FlowGradient", StringComparison.OrdinalIgnoreCase) && bool.TryParse(v, out bool fg))
                    {
                        o.FlowGradient = fg;
                        continue;
                    }

                    if (k.Equals("DoubleHeaded", StringComparison.OrdinalIgnoreCase) && bool.TryParse(v, out bool dh))
                    {
                        o.DoubleHeaded = dh;
                        continue;
                    }

                    if (k.Equals("GradientKind", StringComparison.OrdinalIgnoreCase) &&
                        Enum.TryParse(v, true, out SmartArrowGradientKind gk))
                    {
                        o.GradientKind = gk;
                        continue;
                    }

                    if (k.Equals("PathSegments", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(v, out int ps))
                    {
                        o.PathSegments = ps;
                        continue;
                    }

                    if (k.Equals("ControlBias", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float cbias))
                    {
                        o.ControlBias = cbias;
                        continue;
                    }

                    if (k.Equals("RotationDeg", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float rot))
                    {
                        o.RotationDeg = rot;
                        continue;
                    }

                    if (k.Equals("GroupResult", StringComparison.OrdinalIgnoreCase) && bool.TryParse(v, out bool grp))
                    {
                        o.GroupResult = grp;
                        continue;
                    }

                    if (k.Equals("RingDivisions", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(v, out int rd))
                    {
                        o.RingDivisions = rd;
                        continue;
                    }

                    if (k.Equals("CenterHolePct", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float ch))
                    {
                        o.CenterHolePct = ch;
                        continue;
                    }

                    if (k.Equals("GapWidthPt", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float gw))
                    {
                        o.GapWidthPt = gw;
                        continue;
                    }

                    if (k.Equals("SmoothCorners", StringComparison.OrdinalIgnoreCase) &&
                        bool.TryParse(v, out bool sm))
                    {
                        o.SmoothCorners = sm;
                        continue;
                    }

                    if (k.Equals("CornerFilletPct", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float cf))
                    {
                        o.CornerFilletPct = cf;
                        continue;
                    }

                    if (k.Equals("ClassicRingStyle", StringComparison.OrdinalIgnoreCase) &&
                        bool.TryParse(v, out bool cr))
                    {
                        o.ClassicRingStyle = cr;
                        continue;
                    }

                    if (k.Equals("RingCornerRadiusPt", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float rr))
                    {
                        // Last key, so no continue is needed before the loop ends.
                        o.RingCornerRadiusPt = rr;
                    }
                }
            }
            catch
            {
            }

            // Applied after parsing, including when an I/O error stops the read partway, so values
            // read so far are kept and then normalized.
            o.Normalize();
            return o;
        }

        /// <summary>
        /// Overwrites the whole file; any I/O failure is swallowed, which only means the options
        /// are not remembered.
        /// </summary>
        private static void Save(SchematicSmartArrowOptions opt)
        {
            try
            {
                string dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Enums are written by name and booleans as True/False, which is what
                // Enum.TryParse and bool.TryParse in LoadOrDefault read back; a key added here
                // must also be added there.
                File.WriteAllLines(StorePath, new[]
                {
                    "PathKind=" + opt.PathKind,
                    "HeadKind=" + opt.HeadKind,
                    "TailKind=" + opt.TailKind,
                    "LengthCm=" + opt.LengthCm.ToString(CultureInfo.InvariantCulture),
                    "BendCm=" + opt.BendCm.ToString(CultureInfo.InvariantCulture),
                    "SweepDeg=" + opt.SweepDeg.ToString(CultureInfo.InvariantCulture),
                    "ThicknessPct=" + opt.ThicknessPct.ToString(CultureInfo.InvariantCulture),
                    "HeadScale=" + opt.HeadScale.ToString(CultureInfo.InvariantCulture),
                    "TailScale=" + opt.TailScale.ToString(CultureInfo.InvariantCulture),
                    "Taper=" + opt.Taper.ToString(CultureInfo.InvariantCulture),
                    "UseAbsoluteWidth=" + opt.UseAbsoluteWidth.ToString(CultureInfo.InvariantCulture),
                    "StartWidthPt=" + opt.StartWidthPt.ToString(CultureInfo.InvariantCulture),
                    "EndWidthPt=" + opt.EndWidthPt.ToString(CultureInfo.InvariantCulture),
                    "ArrowWidenPt=" + opt.ArrowWidenPt.ToString(CultureInfo.InvariantCulture),
                    "PathFineness=" + opt.PathFineness.ToString(CultureInfo.InvariantCulture),
                    "ReverseDirection=" + opt.ReverseDirection.ToString(CultureInfo.InvariantCulture),
                    "FillOleRgb=" + opt.FillOleRgb.ToString(CultureInfo.InvariantCulture),
                    "FlowGradient=" + opt.FlowGradient.ToString(CultureInfo.InvariantCulture),
                    "DoubleHeaded=" + opt.DoubleHeaded.ToString(CultureInfo.InvariantCulture),
                    "GradientKind=" + opt.GradientKind,
                    "PathSegments=" + opt.PathSegments.ToString(CultureInfo.InvariantCulture),
                    "ControlBias=" + opt.ControlBias.ToString(CultureInfo.InvariantCulture),
                    "RotationDeg=" + opt.RotationDeg.ToString(CultureInfo.InvariantCulture),
                    "GroupResult=" + opt.GroupResult.ToString(CultureInfo.InvariantCulture),
                    "RingDivisions=" + opt.RingDivisions.ToString(CultureInfo.InvariantCulture),
                    "CenterHolePct=" + opt.CenterHolePct.ToString(CultureInfo.InvariantCulture),
                    "GapWidthPt=" + opt.GapWidthPt.ToString(CultureInfo.InvariantCulture),
                    "SmoothCorners=" + opt.SmoothCorners.ToString(CultureInfo.InvariantCulture),
                    "CornerFilletPct=" + opt.CornerFilletPct.ToString(CultureInfo.InvariantCulture),
                    "ClassicRingStyle=" + opt.ClassicRingStyle.ToString(CultureInfo.InvariantCulture),
                    "RingCornerRadiusPt=" + opt.RingCornerRadiusPt.ToString(CultureInfo.InvariantCulture)
                });
            }
            catch
            {
            }
        }
    }
}
