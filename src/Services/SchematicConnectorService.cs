/*
 * Connects the shapes selected in PowerPoint in selection order, drawing one connector between
 * each neighbouring pair as a thin connector line, a block arrow, or an arrow pasted from a style
 * library. Options are loaded from a key=value text file, optionally edited in a dialog, saved
 * back, and then passed to Apply. Apply works out the pair's endpoints, preferring the closest
 * pair of connection sites and otherwise using points on the bounding boxes. It then dispatches on
 * the chosen look. Every shape it creates gets four tags. The marker tag is what later excludes
 * these shapes from being picked as targets, so re-running over a mixed selection only links real
 * shapes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;

namespace EVNERIA.Services
{
    /// <summary>
    /// Stateless helper; the only persistent state is the options file at StorePath.
    /// </summary>
    internal static class SchematicConnectorService
    {
        /// <summary>
        /// Tag names written onto every created connector; IsConnectorDecor treats a shape as a
        /// connector only when the TagConnector value is exactly "1".
        /// </summary>
        internal const string TagConnector = "EVNERIA_SCH_CONNECTOR";
        internal const string TagConnectorGid = "EVNERIA_SCH_CONNECTOR_GID";
        internal const string TagFromId = "EVNERIA_SCH_CONN_FROM";
        internal const string TagToId = "EVNERIA_SCH_CONN_TO";

        /// <summary>
        /// Office enumeration values passed as plain integers through dynamic COM calls.
        /// </summary>
        private const int MsoConnectorStraight = 1;
        private const int MsoConnectorElbow = 2;
        private const int MsoShapeRightArrow = 33;
        private const int MsoShapeLeftRightArrow = 37;
        private const int MsoArrowheadNone = 1;
        private const int MsoArrowheadTriangle = 2;
        private const int MsoArrowheadStealth = 4;
        private const int MsoArrowheadLengthMedium = 2;
        private const int MsoArrowheadWidthMedium = 2;
        private const int MsoLineDash = 4;
        private const int MsoLineSolid = 1;
        /// <summary>
        /// Office tri-state booleans, where true is -1 rather than 1.
        /// </summary>
        private const int MsoFalse = 0;
        private const int MsoTrue = -1;

        /// <summary>
        /// Targets are collected before the dialog opens, so a selection with fewer than two usable
        /// shapes fails without showing it. Options are saved before Apply runs, so they persist
        /// even when Apply throws because nothing could be connected.
        /// </summary>
        public static void RunWithDialog(Application app)
        {
            if (app == null) throw new InvalidOperationException("PowerPoint 未就绪。");
            var targets = CollectTargets(app);
            if (targets.Count < 2)
                throw new InvalidOperationException("请至少选中两个对象（按选区顺序：前→后连接）。");

            var options = LoadOrDefault();
            using (var dlg = new SchematicConnectorOptionsForm(app, options))
            {
                // Any result other than OK, or a dialog that produced no options, leaves both the
                // slide and the saved options untouched.
                if (OfficeModalHelper.ShowDialog(dlg) != System.Windows.Forms.DialogResult.OK || dlg.ConfirmedOptions == null)
                    return;
                options = dlg.ConfirmedOptions;
                Save(options);
                Apply(targets, options);
            }
        }

        /// <summary>按样式库某图形次序（1 起）一次性画连线。</summary>
        public static void RunConnectUsingLibraryStyle(Application app, int libraryShapeIndex, bool? recolor = null, int? colorOleRgb = null)
        {
            // Skips the dialog: it starts from the saved options, forces the library look with the
            // given 1-based index, saves the result and draws.
            if (app == null) throw new InvalidOperationException("PowerPoint 未就绪。");
            if (libraryShapeIndex < 1) throw new ArgumentOutOfRangeException(nameof(libraryShapeIndex));
            var targets = CollectTargets(app);
            if (targets.Count < 2)
                throw new InvalidOperationException("请至少选中两个对象（按选区顺序：前→后连接）。");
            var options = LoadOrDefault();
            options.Look = SchematicConnectorLook.Library;
            options.LibraryShapeIndex = libraryShapeIndex;
            // An explicit colour always turns recolouring on, even when recolor is false; recolor
            // is only consulted when no colour is passed, and with neither argument the saved
            // setting stays.
            if (colorOleRgb.HasValue)
            {
                options.ColorOleRgb = colorOleRgb.Value;
                options.RecolorLibraryArrow = true;
            }
            else if (recolor.HasValue)
                options.RecolorLibraryArrow = recolor.Value;
            options.Normalize();
            Save(options);
            Apply(targets, options);
        }

        /// <summary>
        /// Chains neighbours in list order, so targets A, B, C give A→B and B→C, at most Count−1
        /// connectors. Skipped or failed pairs just don't count, and the method throws only when
        /// every pair failed.
        /// </summary>
        public static int Apply(IReadOnlyList<Shape> targets, SchematicConnectorOptions options)
        {
            if (targets == null || targets.Count < 2)
                throw new InvalidOperationException("请至少选中两个对象。");
            if (options == null) throw new ArgumentNullException(nameof(options));
            options.Normalize();

            int created = 0;
            for (int i = 0; i < targets.Count - 1; i++)
            {
                Shape from = targets[i];
                Shape to = targets[i + 1];
                if (from == null || to == null || IsConnectorDecor(from) || IsConnectorDecor(to)) continue;
                // Id comparison catches two different COM wrappers that refer to the same shape.
                if (ReferenceEquals(from, to) || SameShapeId(from, to)) continue;
                // Only the local from/to are swapped, so the targets list keeps its order and the
                // next pair still starts from targets[i + 1].
                OrientPairLeftToRightIfHorizontal(ref from, ref to);

                if (TryConnect(from, to, options))
                    created++;
            }

            if (created == 0)
                throw new InvalidOperationException("未能创建连接，请确认两个对象在同一幻灯片且可选。");
            return created;
        }

        // ── 单对连接 ─────────────────────────────────────────────────────────

        private static bool TryConnect(Shape from, Shape to, SchematicConnectorOptions opt)
        {
            // Both shapes must sit on the same slide; a Parent that is not a Slide, or any error
            // reading it, makes the pair fail rather than throw.
            Slide slide;
            try
            {
                slide = (Slide)from.Parent;
                if (!ReferenceEquals(slide, (Slide)to.Parent)) return false;
            }
            catch
            {
                return false;
            }

            GetCenters(from, out float acx, out float acy);
            GetCenters(to, out float bcx, out float bcy);

            // Endpoints come out in slide coordinates; the site numbers are only used by the
            // thin-line look, to glue the connector.
            PickBestSites(from, to, acx, acy, bcx, bcy,
                out int siteA, out int siteB,
                out float x1, out float y1, out float x2, out float y2);

            // A fresh group id per pair: "CN" followed by the first 8 hex digits of a new GUID, 10
            // characters in all.
            string gid = "CN" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string idA = from.Id.ToString(CultureInfo.InvariantCulture);
            string idB = to.Id.ToString(CultureInfo.InvariantCulture);

            // Any look other than ThinLine or Library, including BlockDouble, falls through to the
            // block arrow.
            if (opt.Look == SchematicConnectorLook.ThinLine)
                return TryAddThinLine(slide, from, to, siteA, siteB, x1, y1, x2, y2, gid, idA, idB, opt);
            if (opt.Look == SchematicConnectorLook.Library)
                return TryAddLibraryArrow(from, slide, x1, y1, x2, y2, gid, idA, idB, opt);
            return TryAddBlockArrow(slide, x1, y1, x2, y2, gid, idA, idB, opt);
        }

        /// <summary>样式库原图粘贴并按两点定向；失败时退回块箭头。</summary>
        private static bool TryAddLibraryArrow(Shape hostForApp, Slide slide, float x1, float y1, float x2, float y2,
            string gid, string fromId, string toId, SchematicConnectorOptions opt)
        {
            // The Application is taken from the slide's parent first and from the source shape
            // second. If neither works, the pair fails without trying the block-arrow fallback.
            Microsoft.Office.Interop.PowerPoint.Application app = null;
            try
            {
                dynamic s = slide.Parent;
                app = (Microsoft.Office.Interop.PowerPoint.Application)s.Application;
            }
            catch
            {
                try
                {
                    dynamic h = hostForApp;
                    app = (Microsoft.Office.Interop.PowerPoint.Application)h.Application;
                }
                catch
                {
                    return false;
                }
            }
            if (app == null) return false;

            Shape arrow = SchematicArrowLibrary.TryPasteOriented(
                app, slide, opt.LibraryShapeIndex,
                x1, y1, x2, y2,
                opt.ThicknessPt,
                opt.ColorOleRgb,
                opt.FancyBevel,
                opt.RecolorLibraryArrow,
                categoryId: "arrow");
            // A failed paste falls back to a block arrow with the same endpoints and tag values.
            if (arrow == null)
                return TryAddBlockArrow(slide, x1, y1, x2, y2, gid, fromId, toId, opt);

            TagConnectorShape(arrow, gid, fromId, toId);
            return true;
        }

        private static bool TryAddBlockArrow(Slide slide, float x1, float y1, float x2, float y2,
            string gid, string fromId, string toId, SchematicConnectorOptions opt)
        {
            // Worked case: endpoints (0,0)→(100,0) give len 100 and inset min(10, 8) = 8. The
            // arrow then runs from 8 to 92, so arrowLen is 84, with centre (50,0) and angle 0.
            float dx = x2 - x1;
            float dy = y2 - y1;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // Pairs whose endpoints are closer than 12 pt are rejected, and the block look has no
            // further fallback.
            if (len < 12f) return false;

            // 两端各内缩，箭头朝向连线方向；体量随距离略增
            float inset = Math.Min(10f, len * 0.08f);
            float ux = dx / len;
            float uy = dy / len;
            float sx = x1 + ux * inset;
            float sy = y1 + uy * inset;
            float ex = x2 - ux * inset;
            float ey = y2 - uy * inset;
            float arrowLen = (float)Math.Sqrt((ex - sx) * (ex - sx) + (ey - sy) * (ey - sy));
            if (arrowLen < 10f) return false;

            float cx = (sx + ex) * 0.5f;
            float cy = (sy + ey) * 0.5f;
            // Slide y grows downward, so the atan2 angle in degrees already matches PowerPoint's
            // clockwise Rotation.
            double ang = Math.Atan2(ey - sy, ex - sx) * 180.0 / Math.PI;

            float thick = opt.ThicknessPt;
            int shapeType = opt.Look == SchematicConnectorLook.BlockDouble
                ? MsoShapeLeftRightArrow
                : MsoShapeRightArrow;

            try
            {
                dynamic dSlide = slide;
                // The arrow is built horizontal, arrowLen wide and ThicknessPt tall, centred on
                // the segment midpoint, so rotating it about its centre lays it along the segment.
                Shape arrow = (Shape)dSlide.Shapes.AddShape(shapeType, cx - arrowLen * 0.5f, cy - thick * 0.5f, arrowLen, thick);
                try
                {
                    dynamic dArrow = arrow;
                    // A failure to unlock the aspect ratio is ignored, so the arrow is still
                    // rotated, styled and tagged.
                    dArrow.LockAspectRatio = MsoFalse;
                }
                catch { }

                arrow.Rotation = (float)ang;
                ApplyBlockStyle(arrow, opt);
                TagConnectorShape(arrow, gid, fromId, toId);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // 块箭头：纯色填充、无描边；开启「美观」时加深色描边、微投影、柔边与棱台
        private static void ApplyBlockStyle(Shape arrow, SchematicConnectorOptions opt)
        {
            // The outer try means an error in fill or outline silently stops the remaining styling
            // but keeps the shape. Each effect below has its own try, so one unsupported effect
            // does not skip the others.
            try
            {
                dynamic dArrow = arrow;
                dynamic fill = dArrow.Fill;
                fill.Visible = MsoTrue;
                fill.Solid();
                fill.ForeColor.RGB = opt.ColorOleRgb;

                dynamic line = dArrow.Line;
                if (opt.FancyBevel)
                {
                    line.Visible = MsoTrue;
                    line.Weight = 0.75f;
                    // The outline is the fill colour darkened to 55% per channel by DarkenOle.
                    line.ForeColor.RGB = DarkenOle(opt.ColorOleRgb, 0.55f);
                }
                else
                    line.Visible = MsoFalse;

                // Without FancyBevel the method stops here, so shadow, soft edge and bevel are
                // left at PowerPoint's defaults.
                if (!opt.FancyBevel)
                    return;

                try
                {
                    dynamic sh = dArrow.Shadow;
                    sh.Visible = MsoTrue;
                    sh.Style = 1;
                    sh.Transparency = 0.55f;
                    sh.Size = 100f;
                    sh.Blur = 6f;
                    sh.OffsetX = 1.5f;
                    sh.OffsetY = 2f;
                }
                catch { }

                try
                {
                    dynamic soft = dArrow.SoftEdge;
                    soft.Radius = 2.5f;
                }
                catch { }

                try
                {
                    dynamic td = dArrow.ThreeD;
                    td.Visible = MsoTrue;
                    td.BevelTopType = 1;
                    td.BevelTopInset = 4f;
                    td.BevelTopDepth = 3f;
                    td.Depth = 0f;
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// OLE colours keep red in the low byte and blue in bits 16–23. The factor is clamped to
        /// [0.2, 1] and bits above 23 are dropped. Example: 0x0080FF (r 255, g 128, b 0) at 0.55
        /// gives r 140 and g 70, which is 0x00468C.
        /// </summary>
        private static int DarkenOle(int oleRgb, float factor)
        {
            factor = Math.Max(0.2f, Math.Min(1f, factor));
            int r = oleRgb & 0xFF;
            int g = (oleRgb >> 8) & 0xFF;
            int b = (oleRgb >> 16) & 0xFF;
            r = (int)(r * factor);
            g = (int)(g * factor);
            b = (int)(b * factor);
            return r | (g << 8) | (b << 16);
        }

        /// <summary>
        /// Adds a connector at the computed endpoints, then tries to glue each end to the chosen
        /// connection site. If gluing fails, the unglued connector is kept.
        /// </summary>
        private static bool TryAddThinLine(Slide slide, Shape from, Shape to, int siteA, int siteB,
            float x1, float y1, float x2, float y2, string gid, string fromId, string toId,
            SchematicConnectorOptions opt)
        {
            try
            {
                dynamic dSlide = slide;
                // Elbow picks the elbow connector; every other route value draws a straight one.
                int type = opt.Route == SchematicConnectorRoute.Elbow
                    ? MsoConnectorElbow
                    : MsoConnectorStraight;

                Shape line = (Shape)dSlide.Shapes.AddConnector(type, x1, y1, x2, y2);
                try
                {
                    dynamic conn = line.ConnectorFormat;
                    conn.BeginConnect(from, siteA);
                    conn.EndConnect(to, siteB);
                }
                catch
                {
                    // 连接点绑定失败时仍保留可见线段
                }

                // Styling and tagging swallow their own errors, so the outer catch effectively
                // handles a failed AddConnector or cast.
                ApplyThinLineStyle(line, opt);
                TagConnectorShape(line, gid, fromId, toId);
                return true;
            }
            catch
            {
                // Fallback when no connector could be added: a plain line with the same endpoints,
                // style and tags, but not glued to either shape.
                try
                {
                    dynamic dSlide = slide;
                    Shape line = (Shape)dSlide.Shapes.AddLine(x1, y1, x2, y2);
                    ApplyThinLineStyle(line, opt);
                    TagConnectorShape(line, gid, fromId, toId);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        private static void ApplyThinLineStyle(Shape line, SchematicConnectorOptions opt)
        {
            // Properties are set in sequence inside one try, so an error on one leaves all the
            // following ones at their defaults.
            try
            {
                dynamic dLine = line.Line;
                dLine.Weight = opt.ThicknessPt;
                dLine.ForeColor.RGB = opt.ColorOleRgb;
                dLine.DashStyle = opt.Dashed ? MsoLineDash : MsoLineSolid;

                ResolveArrowheads(opt.ArrowStyle, out int begin, out int end);
                dLine.BeginArrowheadStyle = begin;
                dLine.EndArrowheadStyle = end;
                // Arrowhead size is only set on ends that actually carry a head.
                if (begin != MsoArrowheadNone)
                {
                    dLine.BeginArrowheadLength = MsoArrowheadLengthMedium;
                    dLine.BeginArrowheadWidth = MsoArrowheadWidthMedium;
                }
                if (end != MsoArrowheadNone)
                {
                    dLine.EndArrowheadLength = MsoArrowheadLengthMedium;
                    dLine.EndArrowheadWidth = MsoArrowheadWidthMedium;
                }
            }
            catch { }
        }

        /// <summary>
        /// Only the three listed styles add heads; any other value leaves both ends plain.
        /// </summary>
        private static void ResolveArrowheads(SchematicConnectorArrowStyle style, out int begin, out int end)
        {
            begin = MsoArrowheadNone;
            end = MsoArrowheadNone;
            switch (style)
            {
                case SchematicConnectorArrowStyle.EndTriangle:
                    end = MsoArrowheadTriangle;
                    break;
                case SchematicConnectorArrowStyle.EndStealth:
                    end = MsoArrowheadStealth;
                    break;
                case SchematicConnectorArrowStyle.BothTriangle:
                    begin = MsoArrowheadTriangle;
                    end = MsoArrowheadTriangle;
                    break;
            }
        }

        // ── 几何 ─────────────────────────────────────────────────────────────

        private static void PickBestSites(Shape a, Shape b, float ax, float ay, float bx, float by,
            out int siteA, out int siteB, out float x1, out float y1, out float x2, out float y2)
        {
            // Fallback endpoints are the bounding-box border points facing the other shape's
            // centre, with site 1 on both shapes. Example: a centred at (50,50) and b centred at
            // (250,50), both 100×40, give (100,50) and (200,50).
            siteA = 1;
            siteB = 1;
            BorderPoint(a, bx - ax, by - ay, out x1, out y1);
            BorderPoint(b, ax - bx, ay - by, out x2, out y2);

            int countA = TryConnectionSiteCount(a);
            int countB = TryConnectionSiteCount(b);
            // If either shape reports no connection sites, only the border-point fallback is used.
            if (countA < 1 || countB < 1) return;

            // Every site pair is tried, countA × countB reads, keeping the smallest squared
            // distance. The strict comparison means ties keep the first pair found, and if no site
            // is readable the fallback stays.
            float best = float.MaxValue;
            for (int i = 1; i <= countA; i++)
            {
                if (!TryGetConnectionSite(a, i, out float ix, out float iy)) continue;
                for (int j = 1; j <= countB; j++)
                {
                    if (!TryGetConnectionSite(b, j, out float jx, out float jy)) continue;
                    float dx = ix - jx;
                    float dy = iy - jy;
                    float d2 = dx * dx + dy * dy;
                    if (d2 >= best) continue;
                    best = d2;
                    siteA = i;
                    siteB = j;
                    x1 = ix;
                    y1 = iy;
                    x2 = jx;
                    y2 = jy;
                }
            }
        }

        /// <summary>
        /// Returns 0 on any error, which PickBestSites treats as "no sites".
        /// </summary>
        private static int TryConnectionSiteCount(Shape shape)
        {
            try
            {
                dynamic dShape = shape;
                return (int)dShape.ConnectionSiteCount;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Site coordinates are added to Left/Top, so they are treated as offsets from the shape's
        /// corner. Two COM access forms are tried before giving up with (0,0) and false.
        /// </summary>
        private static bool TryGetConnectionSite(Shape shape, int site, out float x, out float y)
        {
            x = 0f;
            y = 0f;
            try
            {
                dynamic dShape = shape;
                dynamic pt = dShape.ConnectionSite(site);
                x = shape.Left + (float)pt.X;
                y = shape.Top + (float)pt.Y;
                return true;
            }
            catch
            {
                try
                {
                    dynamic dShape = shape;
                    x = shape.Left + (float)dShape.ConnectionSiteX(site);
                    y = shape.Top + (float)dShape.ConnectionSiteY(site);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>水平关系时必要时交换两图形，使连接始终从左到右。</summary>
        private static void OrientPairLeftToRightIfHorizontal(ref Shape a, ref Shape b)
        {
            // Swaps only when the horizontal centre distance is at least the vertical one (ties
            // count as horizontal) and a lies right of b. Example: a at (300,100) and b at
            // (100,120) give dx −200 and dy 20, so they swap. Vertical pairs keep selection order;
            // errors leave the order unchanged.
            try
            {
                GetCenters(a, out float ax, out float ay);
                GetCenters(b, out float bx, out float by);
                float dx = bx - ax;
                float dy = by - ay;
                if (Math.Abs(dx) < Math.Abs(dy)) return;
                if (ax <= bx) return;
                var t = a;
                a = b;
                b = t;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the unrotated bounds with no error handling, so a COM failure here propagates to
        /// the caller.
        /// </summary>
        private static void GetCenters(Shape s, out float cx, out float cy)
        {
            cx = s.Left + s.Width * 0.5f;
            cy = s.Top + s.Height * 0.5f;
        }

        /// <summary>自图形中心沿 (ux,uy) 射向边界的交点（矩形近似）。</summary>
        private static void BorderPoint(Shape host, float ux, float uy, out float x, out float y)
        {
            // Treats the shape as its unrotated bounding rectangle. When the direction vector is
            // near zero, for example when the two centres coincide, it returns the right-edge
            // midpoint.
            float cx = host.Left + host.Width * 0.5f;
            float cy = host.Top + host.Height * 0.5f;
            float hw = host.Width * 0.5f;
            float hh = host.Height * 0.5f;
            float len = (float)Math.Sqrt(ux * ux + uy * uy);
            if (len < 1e-4f)
            {
                x = cx + hw;
                y = cy;
                return;
            }
            ux /= len;
            uy /= len;
            // A near-zero component makes that axis infinite, so only the other edge can limit the
            // ray.
            float tx = Math.Abs(ux) < 1e-4f ? float.PositiveInfinity : hw / Math.Abs(ux);
            float ty = Math.Abs(uy) < 1e-4f ? float.PositiveInfinity : hh / Math.Abs(uy);
            // The nearer edge wins. Example: a 100×40 box centred at (50,50) with direction (1,1)
            // gives tx ≈ 70.7 and ty ≈ 28.3. So t ≈ 28.3, which reaches (70,70) on the bottom
            // edge.
            float t = Math.Min(tx, ty);
            x = cx + ux * t;
            y = cy + uy * t;
        }

        private static void TagConnectorShape(Shape shape, string gid, string fromId, string toId)
        {
            // From/to ids are the shapes' Ids after any left-to-right swap, so they record the
            // drawn direction, not necessarily the selection order.
            SetOrAddTag(shape, TagConnector, "1");
            SetOrAddTag(shape, TagConnectorGid, gid);
            SetOrAddTag(shape, TagFromId, fromId);
            SetOrAddTag(shape, TagToId, toId);
        }

        /// <summary>
        /// Tries a plain Add first; on failure it deletes any tag with the same name, compared
        /// case-insensitively, and adds again. Every failure is swallowed, so tagging never aborts
        /// connector creation.
        /// </summary>
        private static void SetOrAddTag(Shape shape, string name, string value)
        {
            try
            {
                dynamic dTags = shape.Tags;
                dTags.Add(name, value);
            }
            catch
            {
                try
                {
                    dynamic dTags = shape.Tags;
                    for (int i = 1; i <= dTags.Count; i++)
                    {
                        if (string.Equals(dTags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                        {
                            dTags.Delete(name);
                            break;
                        }
                    }
                    dTags.Add(name, value);
                }
                catch { }
            }
        }

        private static bool SameShapeId(Shape a, Shape b)
        {
            // A failed Id read counts as "different", so the pair is still attempted.
            try { return a.Id == b.Id; }
            catch { return false; }
        }

        /// <summary>
        /// Keeps the helper's selection order, which decides the chaining. Existing tagged
        /// connectors are dropped, so they neither get connected nor break the chain between their
        /// neighbours.
        /// </summary>
        private static List<Shape> CollectTargets(Application app)
        {
            var all = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            var list = new List<Shape>();
            foreach (var s in all)
            {
                if (s == null) continue;
                if (IsConnectorDecor(s)) continue;
                list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// Matches the marker name case-insensitively but requires the value to be exactly "1"; an
        /// unreadable Tags collection counts as not a connector.
        /// </summary>
        private static bool IsConnectorDecor(Shape shape)
        {
            try
            {
                dynamic dTags = shape.Tags;
                for (int i = 1; i <= dTags.Count; i++)
                {
                    if (string.Equals(dTags.Name(i), TagConnector, StringComparison.OrdinalIgnoreCase) &&
                        dTags.Value(i) == "1")
                        return true;
                }
            }
            catch { }
            return false;
        }

        // ── 持久化 ───────────────────────────────────────────────────────────

        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALVOFEN-LORVARA",
            "schematic-connector-options.txt");

        /// <summary>
        /// Reads key=value lines split at the first '='; lines without '=' or starting with it are
        /// skipped, and unknown keys are ignored. A later duplicate key overrides an earlier one,
        /// and unparseable numbers keep the default. LineWeightPt and LineColorOleRgb are read as
        /// aliases. Booleans are true only for "1" or "true" in any case, so "yes" reads as false.
        /// Enum casts accept any integer, and the result always passes through Normalize, including
        /// after an I/O error.
        /// </summary>
        private static SchematicConnectorOptions LoadOrDefault()
        {
            var opt = new SchematicConnectorOptions();
            try
            {
                if (!File.Exists(StorePath)) return opt;
                foreach (string raw in File.ReadAllLines(StorePath))
                {
                    int eq = raw.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = raw.Substring(0, eq).Trim();
                    string val = raw.Substring(eq + 1).Trim();
                    if (key.Equals("Look", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int look))
                        opt.Look = (SchematicConnectorLook)look;
                    else if (key.Equals("LibraryShapeIndex", StringComparison.OrdinalIgnoreCase) &&
                             int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx))
                        opt.LibraryShapeIndex = idx;
                    else if (key.Equals("Route", StringComparison.OrdinalIgnoreCase) &&
                             int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int route))
                        opt.Route = (SchematicConnectorRoute)route;
                    else if (key.Equals("ArrowStyle", StringComparison.OrdinalIgnoreCase) &&
                             int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int arrow))
                        opt.ArrowStyle = (SchematicConnectorArrowStyle)arrow;
                    else if ((key.Equals("ThicknessPt", StringComparison.OrdinalIgnoreCase) ||
                              key.Equals("LineWeightPt", StringComparison.OrdinalIgnoreCase)) &&
                             float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float w))
                        opt.ThicknessPt = w;
                    else if ((key.Equals("ColorOleRgb", StringComparison.OrdinalIgnoreCase) ||
                              key.Equals("LineColorOleRgb", StringComparison.OrdinalIgnoreCase)) &&
                             int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rgb))
                        opt.ColorOleRgb = rgb;
                    else if (key.Equals("FancyBevel", StringComparison.OrdinalIgnoreCase))
                        opt.FancyBevel = val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
                    else if (key.Equals("Dashed", StringComparison.OrdinalIgnoreCase))
                        opt.Dashed = val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
                    else if (key.Equals("RecolorLibraryArrow", StringComparison.OrdinalIgnoreCase))
                        opt.RecolorLibraryArrow = val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }

            opt.Normalize();
            return opt;
        }

        /// <summary>
        /// Writes all nine keys with invariant-culture numbers and 1/0 booleans, matching what
        /// LoadOrDefault parses; for example a thickness of 1.5 is written as "ThicknessPt=1.5"
        /// whatever the UI culture. The folder is created first, and any failure is swallowed, so a
        /// failed save never stops drawing.
        /// </summary>
        private static void Save(SchematicConnectorOptions opt)
        {
            try
            {
                opt.Normalize();
                string dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllLines(StorePath, new[]
                {
                    "Look=" + ((int)opt.Look).ToString(CultureInfo.InvariantCulture),
                    "LibraryShapeIndex=" + opt.LibraryShapeIndex.ToString(CultureInfo.InvariantCulture),
                    "Route=" + ((int)opt.Route).ToString(CultureInfo.InvariantCulture),
                    "ArrowStyle=" + ((int)opt.ArrowStyle).ToString(CultureInfo.InvariantCulture),
                    "ThicknessPt=" + opt.ThicknessPt.ToString(CultureInfo.InvariantCulture),
                    "ColorOleRgb=" + opt.ColorOleRgb.ToString(CultureInfo.InvariantCulture),
                    "FancyBevel=" + (opt.FancyBevel ? "1" : "0"),
                    "Dashed=" + (opt.Dashed ? "1" : "0"),
                    "RecolorLibraryArrow=" + (opt.RecolorLibraryArrow ? "1" : "0"),
                });
            }
            catch { }
        }
    }
}
