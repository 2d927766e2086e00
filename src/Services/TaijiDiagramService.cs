/*
 * Draws a yin-yang figure centred on a PowerPoint slide: two interlocking halves, two eye dots and
 * an optional outline ring, all tagged with one shared id. Each half is first built as a freeform
 * polyline. If either half fails, both are dropped and the halves are rebuilt another way: three
 * scratch circles are fragmented, the pieces are sorted by position, and they are unioned in
 * pairs. The parts are then styled, optionally grouped, and flipped or rotated. RunWithDialog
 * loads settings from a key=value text file, shows the dialog, writes the confirmed settings back,
 * and only then draws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;

namespace EVNERIA.Services
{
    /// <summary>
    /// 太极图：折线扇瓣法（优先）+ 合并布尔法兜底。
    /// </summary>
    internal static class TaijiDiagramService
    {
        /// <summary>
        /// Raw Office enum values, passed as plain integers to the late-bound calls made through
        /// dynamic below.
        /// </summary>
        private const int MsoOval     = 9;
        private const int MsoTriStateTrue  = -1;
        private const int MsoTriStateFalse = 0;

        private const int MsoMergeUnion    = 1;
        private const int MsoMergeFragment = 5;

        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;

        /// <summary>
        /// Tag name that carries the per-figure id on every part and on the group, so all pieces of
        /// one figure share one value.
        /// </summary>
        private const string TagGid = "EVNERIA_TAIJI_GID";

        /// <summary>
        /// Settings file under the user's roaming application-data folder; LoadOrDefault reads it
        /// and Save rewrites it.
        /// </summary>
        private static readonly string StorePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALVOFEN-LORVARA", "taiji-options.txt");

        public static void RunWithDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Needs a window whose view currently shows a slide; the same chain is read again
            // below to get the target slide.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");

            // Saved values seed the dialog; on cancel, or when no confirmed options come back,
            // nothing is saved or drawn.
            var opts = LoadOrDefault();
            using (var dlg = new TaijiOptionsForm(opts))
            {
                if (OfficeModalHelper.ShowDialog(dlg, null) != DialogResult.OK || dlg.ConfirmedOptions == null)
                    return;
                opts = dlg.ConfirmedOptions;
                // Saving happens before drawing, so the chosen settings persist even if the
                // drawing then throws.
                Save(opts);
                CreateOnSlide((Slide)app.ActiveWindow.View.Slide, opts, app);
            }
        }

        /// <summary>
        /// The application is taken from the slide and may be null, in which case only the polyline
        /// path can succeed.
        /// </summary>
        public static void CreateOnSlide(Slide slide, TaijiOptions options)
        {
            CreateOnSlide(slide, options, TryGetApp(slide));
        }

        /// <summary>
        /// 生成太极图：优先用折线构造两条阴阳鱼；失败则用「切割后布尔拼接」兜底。
        /// </summary>
        public static void CreateOnSlide(Slide slide, TaijiOptions options, Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (slide == null) throw new ArgumentNullException(nameof(slide));
            // Works on a copy so Normalize never changes the caller's object; null gets default
            // options.
            options = (options ?? new TaijiOptions()).Clone();
            options.Normalize();

            // Slide size in points; falls back to 720 by 540 when the parent is not a Presentation
            // or the page setup can't be read.
            float W = 0f, H = 0f;
            try
            {
                var pres = slide.Parent as Presentation;
                W = pres != null ? pres.PageSetup.SlideWidth : 720f;
                H = pres != null ? pres.PageSetup.SlideHeight : 540f;
            }
            catch
            {
                W = 720f;
                H = 540f;
            }

            var cx = W * 0.5f;
            var cy = H * 0.5f;

            // The big circle has radius r around the slide centre. Each small circle has radius
            // r/2, centred at cy - r/2 and cy + r/2, so the two touch at the centre and each
            // touches the big circle at top or bottom. For r = 100 on a 720 by 540 slide: centre
            // (360, 270), small centres at y 220 and 320.
            var r      = options.RadiusPt;
            var halfR  = r * 0.5f;
            var topCy  = cy - halfR;
            var botCy  = cy + halfR;

            // "TJ" plus the first 8 hex digits of a new Guid gives a 10-character id shared by all
            // parts of this figure.
            var gid = "TJ" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var built = new List<Shape>();

            Shape yang = null, yin = null;

            yang = TryAddFreeform(slide, BuildTopFishPoints(cx, cy, r));
            yin  = TryAddFreeform(slide, BuildBottomFishPoints(cx, cy, r));

            // Both halves must exist; a lone half is deleted rather than mixed with a
            // boolean-built pair.
            if (yang == null || yin == null)
            {
                SafeDelete(yang);
                SafeDelete(yin);
                if (!TryBuildByBoolean(slide, app, cx, cy, r, halfR, topCy, botCy, out yang, out yin))
                    throw new InvalidOperationException("太极图生成失败。");
            }

            // StyleFill renames, fills and tags whichever pair was produced, so the later steps
            // don't depend on which path built it.
            StyleFill(yang, options.YangOleRgb, gid, "Taiji_Yang");
            StyleFill(yin,  options.YinOleRgb,  gid, "Taiji_Yin");
            built.Add(yang);
            built.Add(yin);

            // eyeR is the eye's diameter: twice r times the percentage. With r = 100 and 20
            // percent, eyeR = 40, and each eye is a 40 by 40 oval whose box starts 20 pt left of
            // and above its small-circle centre.
            var eyeR  = r * 2f * (options.EyeSizePercent / 100f);
            var eyeHalf = eyeR * 0.5f;

            // The colours are swapped relative to the halves: the upper eye uses the yin colour,
            // the lower eye the yang colour.
            var eyeTop = TryAddOval(slide,
                cx - eyeHalf, topCy - eyeHalf,
                eyeR, eyeR,
                options.YinOleRgb,
                gid, "Taiji_EyeTop");
            var eyeBot = TryAddOval(slide,
                cx - eyeHalf, botCy - eyeHalf,
                eyeR, eyeR,
                options.YangOleRgb,
                gid, "Taiji_EyeBot");
            // A failed eye is left out instead of aborting the figure.
            if (eyeTop != null) built.Add(eyeTop);
            if (eyeBot != null) built.Add(eyeBot);

            // A width of 0.05 pt or less means no outline ring.
            if (options.LineWidthPt > 0.05f)
            {
                // A fill of -1 makes TryAddOval skip its fill styling; the ring's fill is hidden
                // and its line is set here instead.
                var outline = TryAddOval(slide,
                    cx - r, cy - r, r * 2f, r * 2f,
                    -1,
                    gid, "Taiji_Outline");
                if (outline != null)
                {
                    try
                    {
                        dynamic dynOutline = outline;
                        dynOutline.Fill.Visible = MsoTriStateFalse;
                        dynOutline.Line.Visible = MsoTriStateTrue;
                        dynOutline.Line.Weight = options.LineWidthPt;
                        dynOutline.Line.ForeColor.RGB = options.LineOleRgb;
                    }
                    catch
                    {
                    }
                    built.Add(outline);
                }
            }

            Shape group = null;
            // Grouping needs at least two parts, addressed by name through Shapes.Range. Any
            // failure leaves group null, so orientation is then applied part by part.
            if (options.GroupResult && built.Count >= 2)
            {
                try
                {
                    var names = new object[built.Count];
                    for (var i = 0; i < built.Count; i++)
                        names[i] = built[i].Name;
                    group = (Shape)slide.Shapes.Range(names).Group();
                    try { group.Tags.Add(TagGid, gid); } catch { }
                }
                catch
                {
                    group = null;
                }
            }

            // Runs whether or not grouping worked; with a group, the whole figure is flipped and
            // rotated as one.
            ApplyOrientation(group, built, options.RotationDeg, options.FlipHorizontal);
        }

        /// <summary>
        /// 合并布尔法：
        /// 画三圆 → 以大圆为基准切割(Fragment) → 左侧残片 Union 上小圆 / 右侧残片 Union 下小圆。
        /// 其余残片直接 Delete。
        /// </summary>
        private static bool TryBuildByBoolean(
            Slide slide, Microsoft.Office.Interop.PowerPoint.Application app,
            float cx, float cy, float r, float smallR, float topCy, float botCy,
            out Shape yang, out Shape yin)
        {
            yang = null;
            yin = null;

            // This path drives selection and MergeShapes through the application, so without one
            // it fails at once.
            if (app == null)
                return false;

            var scratch = new List<Shape>();

            try
            {
                PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);

                // Ids present before the scratch circles are added; anything not in this set after
                // the cut counts as a result piece.
                var before = SnapshotIds(slide);

                // Three scratch circles with the same centres and radii as the polyline path;
                // smallR here is r/2. Their fill numbers only colour the scratch shapes, and
                // StyleFill sets the final colours later.
                var bigArt = AddScratchOval(slide, cx - r, cy - r, r * 2f, r * 2f, "Taiji_Big", 4485828);
                var topSm = AddScratchOval(slide, cx - smallR, topCy - smallR, smallR * 2f, smallR * 2f, "Taiji_TopSmall", 15564081);
                var botSm = AddScratchOval(slide, cx - smallR, botCy - smallR, smallR * 2f, smallR * 2f, "Taiji_BotSmall", 15564081);

                // If any circle could not be added, the others are removed so no scratch shape
                // stays on the slide.
                if (bigArt == null || topSm == null || botSm == null)
                {
                    SafeDelete(bigArt);
                    SafeDelete(topSm);
                    SafeDelete(botSm);
                    return false;
                }

                scratch.Add(bigArt);
                scratch.Add(topSm);
                scratch.Add(botSm);

                PrepareFilled(bigArt);
                PrepareFilled(topSm);
                PrepareFilled(botSm);

                // The three circles are selected together, and the thread waits 40 ms before the
                // merge is called on the range.
                var range = slide.Shapes.Range(new object[] { bigArt.Name, topSm.Name, botSm.Name });
                TrySelectRange(app, range);
                System.Threading.Thread.Sleep(40);

                try
                {
                    // 切割(Fragment)以 bigArt 为基准。
                    dynamic dyn = range;
                    // Fragment with bigArt as primary replaces the three circles with the pieces
                    // of their overlaps.
                    dyn.MergeShapes(MsoMergeFragment, bigArt);
                }
                catch
                {
                    CleanupAll(scratch);
                    return false;
                }

                System.Threading.Thread.Sleep(40);

                // Four pieces are expected: the two small disks, and the left and right parts of
                // the big circle that remain around them. Fewer than four means the cut did not
                // produce that layout, so every new piece is removed.
                var pieces = CollectNewShapes(slide, before);
                if (pieces.Count < 4)
                {
                    CleanupAll(pieces);
                    return false;
                }

                // Maps pieces to roles by position; any piece left unassigned is deleted next.
                if (!TryClassifyFragments(pieces,
                        cx, cy, r, topCy, botCy, smallR,
                        out var leftRem, out var rightRem, out var topDisk, out var botDisk,
                        out var leftovers))
                {
                    CleanupAll(pieces);
                    return false;
                }

                foreach (var lv in leftovers)
                    SafeDelete(lv);

                // The left remainder plus the upper disk becomes one half, and the right remainder
                // plus the lower disk the other.
                yang = TryUnionPair(app, slide, leftRem, topDisk);
                yin = TryUnionPair(app, slide, rightRem, botDisk);

                // Partial success is undone: any merged result and all four inputs are deleted,
                // and both outputs are reset to null.
                if (yang == null || yin == null)
                {
                    SafeDelete(yang);
                    SafeDelete(yin);
                    SafeDelete(leftRem);
                    SafeDelete(rightRem);
                    SafeDelete(topDisk);
                    SafeDelete(botDisk);
                    yang = null;
                    yin = null;
                    return false;
                }

                return true;
            }
            catch
            {
                // Entries already consumed by the merge simply fail to delete, and SafeDelete
                // swallows that.
                CleanupAll(scratch);
                SafeDelete(yang);
                SafeDelete(yin);
                yang = null;
                yin = null;
                return false;
            }
        }

        /// <summary>
        /// Assigns the four roles in two passes. The first picks, for each role in turn, the unused
        /// piece whose box centre is nearest a target point. The second runs only if a role is
        /// still empty, and restarts using position extremes. A shared set of used ids stops a
        /// claimed piece from being picked again.
        /// </summary>
        private static bool TryClassifyFragments(
            List<Shape> pieces,
            float cx, float cy, float r, float topCy, float botCy, float smallR,
            out Shape leftRem, out Shape rightRem,
            out Shape topDisk, out Shape botDisk,
            out List<Shape> leftovers)
        {
            leftRem = rightRem = topDisk = botDisk = null;
            leftovers = new List<Shape>();

            // Centre and area come from the bounding box, not the outline. Pieces whose box can't
            // be read are skipped here, and so are also never listed as leftovers.
            var info = new List<(Shape sh, float mx, float my, float area)>();
            foreach (var sh in pieces)
            {
                if (sh == null)
                    continue;
                if (!TryCentroid(sh, out var mx, out var my))
                    continue;
                info.Add((sh, mx, my, SafeArea(sh)));
            }

            if (info.Count < 4)
                return false;

            var used = new HashSet<int>();
            // Disk area is expected to be pi times smallR squared, while SafeArea returns the box
            // area, which for a disk is 4/pi of that. With smallR = 50, the expected area is about
            // 7854 and a 100 by 100 box gives 10000, a ratio of 1.27, inside the 0.4 to 1.6 band,
            // so there is no penalty.
            var expectSmall = (float)(Math.PI * smallR * smallR);

            topDisk = PickNearest(info, used, cx, topCy, expectSmall, areaLoose: true);
            botDisk = PickNearest(info, used, cx, botCy, expectSmall, areaLoose: true);
            // A remainder's box spans roughly from cx - r to cx, so its centre lies near cx -
            // 0.55r; with r = 100 the target is 55 pt left of centre, and mirrored for the right
            // remainder.
            leftRem = PickNearest(info, used, cx - r * 0.55f, cy, -1f, areaLoose: false);
            rightRem = PickNearest(info, used, cx + r * 0.55f, cy, -1f, areaLoose: false);

            if (topDisk == null || botDisk == null || leftRem == null || rightRem == null)
            {
                // The fallback discards every first-pass choice and reassigns all four roles.
                used.Clear();
                topDisk = PickExtreme(info, used, 0);
                botDisk = PickExtreme(info, used, 1);
                leftRem = PickExtreme(info, used, 2);
                rightRem = PickExtreme(info, used, 3);
            }

            if (topDisk == null || botDisk == null || leftRem == null || rightRem == null)
                return false;

            // Every piece with a readable id that no role claimed is returned for deletion.
            foreach (var item in info)
            {
                var id = TryId(item.sh);
                if (id != 0 && !used.Contains(id))
                    leftovers.Add(item.sh);
            }

            return true;
        }

        /// <summary>
        /// Mode 0 takes the highest box centre (smallest y), 1 the lowest, 2 the leftmost (smallest
        /// x) and 3 the rightmost. The first unused item always becomes best, so the starting score
        /// acts only as a sentinel; ties keep the earlier item. The winner's id is added to used.
        /// </summary>
        private static Shape PickExtreme(
            List<(Shape sh, float mx, float my, float area)> items,
            HashSet<int> used,
            int mode)
        {
            Shape best = null;
            var bestScore = mode == 1 || mode == 3 ? float.MinValue : float.MaxValue;

            foreach (var item in items)
            {
                var id = TryId(item.sh);
                if (id != 0 && used.Contains(id))
                    continue;

                var score = mode switch
                {
                    0 => item.my,
                    1 => item.my,
                    2 => item.mx,
                    _ => item.mx,
                };

                var better = mode == 0 || mode == 2 ? score < bestScore : score > bestScore;

                if (best == null || better)
                {
                    bestScore = score;
                    best = item.sh;
                }
            }

            if (best != null)
            {
                var id = TryId(best);
                if (id != 0)
                    used.Add(id);
            }

            return best;
        }

        /// <summary>
        /// Score is the squared distance from the box centre to (tx, ty). With areaLoose set and a
        /// positive expected area, a piece whose area ratio falls outside 0.4 to 1.6 has its score
        /// multiplied by four, as if it were twice as far. Example: a badly sized piece 10 pt away
        /// scores 400, so it loses to a well-sized piece 15 pt away scoring 225. Ties keep the
        /// earlier item.
        /// </summary>
        private static Shape PickNearest(
            List<(Shape sh, float mx, float my, float area)> items,
            HashSet<int> used,
            float tx, float ty,
            float expectedArea,
            bool areaLoose)
        {
            Shape best = null;
            var bestScore = float.MaxValue;

            foreach (var item in items)
            {
                var id = TryId(item.sh);
                if (id != 0 && used.Contains(id))
                    continue;

                var score = Dist2(item.mx, item.my, tx, ty);
                if (areaLoose && expectedArea > 0f)
                {
                    // Math.Max keeps the divisor at 1 or more.
                    var ar = item.area / Math.Max(1f, expectedArea);
                    if (ar < 0.4f || ar > 1.6f)
                        score *= 4f;
                }

                if (score < bestScore)
                {
                    bestScore = score;
                    best = item.sh;
                }
            }

            if (best != null)
            {
                var id = TryId(best);
                if (id != 0)
                    used.Add(id);
            }

            return best;
        }

        /// <summary>
        /// Unions a with b, using a as primary, and returns the result, or null when an input is
        /// null or the merge throws. Because the merged shape may not come back as a usable object,
        /// four ways of finding it are tried in order.
        /// </summary>
        private static Shape TryUnionPair(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Slide slide,
            Shape a, Shape b)
        {
            if (a == null || b == null)
                return null;

            try
            {
                PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);

                // 合并前的快照：返回值拿不到时，用于找出合并后新出现的形状。
                var beforeMerge = SnapshotIds(slide);

                PrepareFilled(a);
                PrepareFilled(b);

                var range = slide.Shapes.Range(new object[] { a.Name, b.Name });
                TrySelectRange(app, range);
                System.Threading.Thread.Sleep(30);

                object raw = null;
                try
                {
                    dynamic dyn = range;
                    raw = dyn.MergeShapes(MsoMergeUnion, a);
                }
                catch
                {
                    return null;
                }

                System.Threading.Thread.Sleep(20);

                // 1) 首选：MergeShapes 的返回值
                var merged = UnwrapShape(raw);
                // The return value counts only if it unwraps to a shape whose id is still on the
                // slide.
                if (ShapeAlive(slide, merged))
                    return merged;

                // 2) 其次：当前唯一选中的形状
                var sel = PowerPointFocusHelper.TryReadSingleSelectedShape(app);
                if (ShapeAlive(slide, sel))
                    return sel;

                // 3) 再次：合并前快照之外新出现的形状
                var after = CollectNewShapes(slide, beforeMerge);
                // Takes the first new shape in slide order; several new shapes are not told apart.
                if (after.Count > 0)
                    return after[0];

                // 4) 最后交由 ShapeMergeHostHelper 判定
                return ShapeMergeHostHelper.TryResolveInPlace(slide, a, b);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>屏幕：0°=上、180°=下。</summary>
        internal static List<(float x,float y)> BuildTopFishPoints(float cx, float cy, float r)
        {
            var pts = new List<(float x, float y)>(12 * 10);
            for (var i = 0; i <= 36; i++)
            {
                float deg = Mod360(0f - 180f * i / 36f);
                float nx, ny;
                Polar(cx, cy, r, deg, out nx, out ny);
                pts.Add((nx, ny));
            }

            var hx = cx;
            var hy = cy + r * 0.5f;
            for (var i = 1; i <= 36; i++)
            {
                float deg = Mod360(180f + 180f * i / 36f);
                float nx, ny;
                Polar(hx, hy, r * 0.5f, deg, out nx, out ny);
                pts.Add((nx, ny));
            }

            var tx = cx;
            var ty = cy - r * 0.5f;
            for (var i = 1; i <= 36; i++)
            {
                float deg = Mod360(180f - 180f * i / 36f);
                float nx, ny;
                Polar(tx, ty, r * 0.5f, deg, out nx, out ny);
                pts.Add((nx, ny));
            }

            return pts;
        }

        /// <summary>
        /// Differs from BuildTopFishPoints only in the outer arc, which runs 0, 5 ... 180 through
        /// increasing angles, along the other side of the big circle. Both halves therefore share
        /// the same S-shaped middle line, built from the same points in the same order. No Mod360
        /// is needed here because 0 to 180 is already in range.
        /// </summary>
        internal static List<(float x,float y)> BuildBottomFishPoints(float cx, float cy, float r)
        {
            var pts = new List<(float x, float y)>(12 * 10);
            for (var i = 0; i <= 36; i++)
            {
                float deg = 0f + 180f * i / 36f;
                float nx, ny;
                Polar(cx, cy, r, deg, out nx, out ny);
                pts.Add((nx, ny));
            }

            var hx = cx;
            var hy = cy + r * 0.5f;
            for (var i = 1; i <= 36; i++)
            {
                float deg = Mod360(180f + 180f * i / 36f);
                float nx, ny;
                Polar(hx, hy, r * 0.5f, deg, out nx, out ny);
                pts.Add((nx, ny));
            }

            var tx = cx;
            var ty = cy - r * 0.5f;
            for (var i = 1; i <= 36; i++)
            {
                float deg = Mod360(180f - 180f * i / 36f);
                float nx, ny;
                Polar(tx, ty, r * 0.5f, deg, out nx, out ny);
                pts.Add((nx, ny));
            }

            return pts;
        }

        private static void Polar(float cx, float cy, float radius, float degClockwiseFromTop,
            out float x, out float y)
        {
            // Forwards the angle unchanged to the shared geometry helper.
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, radius, degClockwiseFromTop, out x, out y);
        }

        /// <summary>
        /// Wraps into [0, 360): -5 gives 355, 360 gives 0, 725 gives 5.
        /// </summary>
        private static float Mod360(float deg)
        {
            deg %= 360f;
            if (deg < 0) deg += 360f;
            return deg;
        }

        /// <summary>
        /// With a group, the flip and rotation act on the whole figure, and the method returns
        /// there even when neither is requested. Without a group, the same flip and absolute
        /// rotation are set on each part separately. Flip(0) is the horizontal flip command.
        /// Rotations within 0.05 degrees of zero are ignored.
        /// </summary>
        private static void ApplyOrientation(Shape grp, List<Shape> parts, float rotationDeg, bool flipHorizontal)
        {
            try
            {
                if (grp != null)
                {
                    if (flipHorizontal)
                    {
                        try { grp.Flip(0); } catch { }
                    }

                    if (Math.Abs(rotationDeg) > 0.05f)
                    {
                        try { grp.Rotation = rotationDeg; } catch { }
                    }

                    return;
                }
            }
            catch
            {
            }

            if (Math.Abs(rotationDeg) < 0.05f && !flipHorizontal)
                return;

            foreach (var sh in parts)
            {
                if (sh == null)
                    continue;
                try
                {
                    if (flipHorizontal)
                        sh.Flip(0);
                    if (Math.Abs(rotationDeg) > 0.05f)
                        sh.Rotation = rotationDeg;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Adds a filled oval with no outline for the boolean path. A 6-hex-digit Guid suffix makes
        /// a name clash unlikely, which matters because Shapes.Range finds shapes by name. Returns
        /// null on any failure.
        /// </summary>
        private static Shape AddScratchOval(Slide slide, float left, float top, float w, float h, string name, int fillOleRgb)
        {
            try
            {
                dynamic dynSlide = slide;
                var sh = (Shape)dynSlide.Shapes.AddShape(MsoOval, left, top, w, h);
                sh.Name = name + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                dynamic dyn = sh;
                dyn.Fill.Visible = MsoTriStateTrue;
                dyn.Fill.Solid();
                dyn.Fill.ForeColor.RGB = fillOleRgb;
                dyn.Line.Visible = MsoTriStateFalse;
                return sh;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Names are used as given, with no suffix. Fill styling applies only for a non-negative
        /// colour, and a failed tag does not fail the call.
        /// </summary>
        private static Shape TryAddOval(Slide slide, float left, float top, float w, float h,
            int fillOleRgb, string gid, string name)
        {
            try
            {
                dynamic dynSlide = slide;
                var sh = (Shape)dynSlide.Shapes.AddShape(MsoOval, left, top, w, h);
                sh.Name = name;

                if (fillOleRgb >= 0)
                {
                    dynamic dyn = sh;
                    dyn.Fill.Visible = MsoTriStateTrue;
                    dyn.Fill.Solid();
                    dyn.Fill.ForeColor.RGB = fillOleRgb;
                    dyn.Line.Visible = MsoTriStateFalse;
                }

                try { sh.Tags.Add(TagGid, gid); } catch { }
                return sh;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Starts at the first point and adds a straight segment with a corner node for each
        /// further point. The builders end on the start point, so the outline closes. Fewer than
        /// three points, or any error, yields null.
        /// </summary>
        private static Shape TryAddFreeform(Slide slide, List<(float x, float y)> pts)
        {
            if (pts == null || pts.Count < 3)
                return null;

            try
            {
                object ff = ((dynamic)slide).Shapes.BuildFreeform(MsoEditingCorner, pts[0].x, pts[0].y);
                for (var i = 1; i < pts.Count; i++)
                    ((dynamic)ff).AddNodes(MsoSegmentLine, MsoEditingCorner, pts[i].x, pts[i].y);
                return (Shape)((dynamic)ff).ConvertToShape();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites the name, applies a solid fill in the given colour with no line, and tags the
        /// shape. Errors are swallowed, so a shape may stay partly styled.
        /// </summary>
        private static void StyleFill(Shape sh, int oleRgb, string gid, string name)
        {
            try
            {
                sh.Name = name;
                dynamic dyn = sh;
                dyn.Fill.Visible = MsoTriStateTrue;
                dyn.Fill.Solid();
                dyn.Fill.ForeColor.RGB = oleRgb;
                dyn.Line.Visible = MsoTriStateFalse;
                try { sh.Tags.Add(TagGid, gid); } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes the fill visible and solid with no line, keeping the current colour; called on
        /// both inputs before each union.
        /// </summary>
        private static void PrepareFilled(Shape sh)
        {
            try
            {
                dynamic dyn = sh;
                dyn.Fill.Visible = MsoTriStateTrue;
                dyn.Fill.Solid();
                dyn.Line.Visible = MsoTriStateFalse;
            }
            catch
            {
            }
        }

        /// <summary>
        /// If Select fails, the application window is activated and Select is tried once more; a
        /// second failure is ignored.
        /// </summary>
        private static void TrySelectRange(Microsoft.Office.Interop.PowerPoint.Application app, ShapeRange range)
        {
            try
            {
                dynamic dyn = range;
                dyn.Select();
            }
            catch
            {
                try
                {
                    PowerPointFocusHelper.TryActivateApplication(app);
                    dynamic dyn = range;
                    dyn.Select();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Office shape collections are indexed from 1. Ids of 0 are skipped, because TryId uses 0
        /// for an unreadable id.
        /// </summary>
        private static HashSet<int> SnapshotIds(Slide slide)
        {
            var set = new HashSet<int>();
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    var id = TryId(slide.Shapes[i]);
                    if (id != 0)
                        set.Add(id);
                }
            }
            catch
            {
            }

            return set;
        }

        /// <summary>
        /// A null snapshot makes every shape count as new. A read error stops the scan and returns
        /// what was gathered so far.
        /// </summary>
        private static List<Shape> CollectNewShapes(Slide slide, HashSet<int> before)
        {
            var list = new List<Shape>();
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    var sh = slide.Shapes[i];
                    var id = TryId(sh);
                    if (id != 0 && (before == null || !before.Contains(id)))
                        list.Add(sh);
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Returns 0 for a null shape or an id that can't be read; every caller treats 0 as "no
        /// id".
        /// </summary>
        private static int TryId(Shape sh)
        {
            try { return sh?.Id ?? 0; } catch { return 0; }
        }

        private static bool TryCentroid(Shape sh, out float mx, out float my)
        {
            mx = my = 0f;
            try
            {
                // Centre of the bounding box, which for the remainders differs from the centre of
                // their filled area.
                mx = sh.Left + sh.Width * 0.5f;
                my = sh.Top + sh.Height * 0.5f;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static float SafeArea(Shape sh)
        {
            try { return Math.Max(0f, sh.Width * sh.Height); } catch { return 0f; }
        }

        private static float Dist2(float x0, float y0, float x1, float y1)
        {
            var dx = x0 - x1;
            var dy = y0 - y1;
            return dx * dx + dy * dy;
        }

        private static Shape UnwrapShape(object raw)
        {
            // A ShapeRange yields its first item, at index 1.
            if (raw is Shape s)
                return s;
            try
            {
                if (raw is ShapeRange sr && sr.Count >= 1)
                    return sr[1];
            }
            catch
            {
            }
            return null;
        }

        /// <summary>判定给定形状当前是否仍挂在指定幻灯片上。</summary>
        private static bool ShapeAlive(Slide slide, Shape sh)
        {
            if (sh == null || slide == null) return false;
            try
            {
                // Matches by Id rather than by reference; any COM error while reading counts as
                // not on the slide.
                var id = sh.Id;
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    if (slide.Shapes[i].Id == id) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private static void SafeDelete(Shape sh)
        {
            if (sh == null) return;
            try { sh.Delete(); } catch { }
        }

        /// <summary>
        /// Deletes each entry and empties the list, so a second call does nothing.
        /// </summary>
        private static void CleanupAll(List<Shape> list)
        {
            if (list == null) return;
            foreach (var s in list)
            {
                SafeDelete(s);
            }
            list.Clear();
        }

        /// <summary>
        /// Tries slide.Application first, then the parent presentation's application, and returns
        /// null if both fail.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Application TryGetApp(Slide slide)
        {
            try { return slide?.Application; }
            catch
            {
                try { return (slide?.Parent as Presentation)?.Application; }
                catch { return null; }
            }
        }

        /// <summary>
        /// Starts from defaults and overrides only keys whose values parse. Each line is split at
        /// its first '=', keys are compared case-insensitively, and numbers are read in the
        /// invariant culture. Unknown keys and bad values are skipped, and an I/O error keeps the
        /// values read so far. A missing file returns untouched defaults; otherwise Normalize runs
        /// on the result.
        /// </summary>
        private static TaijiOptions LoadOrDefault()
        {
            var o = new TaijiOptions();
            try
            {
                if (!System.IO.File.Exists(StorePath))
                    return o;

                foreach (var line in System.IO.File.ReadAllLines(StorePath))
                {
                    var t = line?.Trim();
                    if (string.IsNullOrEmpty(t) || t.IndexOf('=') < 0)
                        continue;

                    var p = t.Split(new[] { '=' }, 2);
                    var k = p[0].Trim();
                    var v = p[1].Trim();

                    if (k.Equals("RadiusPt", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                        o.RadiusPt = d;
                    else if (k.Equals("EyeSizePercent", StringComparison.OrdinalIgnoreCase) &&
                             float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
                        o.EyeSizePercent = pct;
                    else if (k.Equals("RotationDeg", StringComparison.OrdinalIgnoreCase) &&
                             float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var rot))
                        o.RotationDeg = rot;
                    else if (k.Equals("FlipHorizontal", StringComparison.OrdinalIgnoreCase) &&
                             bool.TryParse(v, out var fh))
                        o.FlipHorizontal = fh;
                    else if (k.Equals("YangOleRgb", StringComparison.OrdinalIgnoreCase) &&
                             int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var yk))
                        o.YangOleRgb = yk;
                    else if (k.Equals("YinOleRgb", StringComparison.OrdinalIgnoreCase) &&
                             int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var yn))
                        o.YinOleRgb = yn;
                    else if (k.Equals("LineWidthPt", StringComparison.OrdinalIgnoreCase) &&
                             float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var lw))
                        o.LineWidthPt = lw;
                    else if (k.Equals("LineOleRgb", StringComparison.OrdinalIgnoreCase) &&
                             int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lo))
                        o.LineOleRgb = lo;
                    else if (k.Equals("GroupResult", StringComparison.OrdinalIgnoreCase) &&
                             bool.TryParse(v, out var g))
                        o.GroupResult = g;
                }
            }
            catch
            {
            }

            o.Normalize();
            return o;
        }

        /// <summary>
        /// Creates the folder if needed and rewrites the whole file. Floats keep at most two
        /// decimals, so a radius of 123.456 is stored as 123.46. Bools are written as True or
        /// False, which bool.TryParse reads back. Write errors are ignored.
        /// </summary>
        private static void Save(TaijiOptions opt)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                System.IO.File.WriteAllLines(StorePath, new[]
                {
                    "RadiusPt=" + opt.RadiusPt.ToString("0.##", CultureInfo.InvariantCulture),
                    "EyeSizePercent=" + opt.EyeSizePercent.ToString("0.##", CultureInfo.InvariantCulture),
                    "RotationDeg=" + opt.RotationDeg.ToString("0.##", CultureInfo.InvariantCulture),
                    "FlipHorizontal=" + opt.FlipHorizontal.ToString(CultureInfo.InvariantCulture),
                    "YangOleRgb=" + opt.YangOleRgb.ToString(CultureInfo.InvariantCulture),
                    "YinOleRgb=" + opt.YinOleRgb.ToString(CultureInfo.InvariantCulture),
                    "LineWidthPt=" + opt.LineWidthPt.ToString("0.##", CultureInfo.InvariantCulture),
                    "LineOleRgb=" + opt.LineOleRgb.ToString(CultureInfo.InvariantCulture),
                    "GroupResult=" + opt.GroupResult.ToString(CultureInfo.InvariantCulture),
                });
            }
            catch
            {
            }
        }
    }
}
