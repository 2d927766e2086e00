/*
 * Turns selected PowerPoint line-like shapes into one glowing beam picture placed on the slide.
 * RunDialog collects the qualifying selected shapes, shows the options form and hands the chosen
 * options to ApplyToLines. ApplyToLines reads every shape as straight point segments, pads their
 * bounding box, shifts everything into that box's frame and calls RenderBeams. RenderBeams stamps
 * each segment into four float energy maps through StampBeam, optionally adding a mirrored
 * reflection and a floor wash, and EnergyToAdditiveBgra turns the maps into a colored BGRA image.
 * The image goes through a temporary PNG into a tagged picture, and WidthScaleAt shapes the beam
 * width along the whole path for both rendering and the profile preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using EVNERIA.Services.Shape3D;
using EVNERIA.UI;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// 光路辉光：沿直线、折线连接符或开放曲线路径渲染发光位图。
    /// 在直线上绘制可自定义强度的体积光辉光效果，支持折线和路径变化过渡。
    /// </summary>
    internal static class SchematicLightPathService
    {
        /// <summary>
        /// Tag key written with value "1" on each generated picture so it can be recognized later
        /// as a light-path result.
        /// </summary>
        internal const string TagLightPath = "EVNERIA_LIGHT_PATH";
        /// <summary>
        /// Office tri-state values used when setting COM properties: PowerPoint reads -1 as true
        /// and 0 as false.
        /// </summary>
        private const int MsoFalse = 0;
        private const int MsoTrue = -1;

        /// <summary>打开配置窗口，应用到当前选中的线条。</summary>
        public static void RunDialog(Application app)
        {
            if (app == null)
                throw new ArgumentNullException("app");

            // Only shapes accepted by IsLineLike become beams; ApplyToLines reads the rest of the
            // selection again to find see-through boxes.
            List<PptShape> lines = CollectLineLikeShapes(app);
            if (lines.Count == 0)
                throw new InvalidOperationException("请先选中直线、连接线或开放自由曲线（光路）。\n可同时选中半透明方块，光束穿过时会内部提亮。");

            using (SchematicLightPathForm dlg = new SchematicLightPathForm())
            {
                // Any result other than OK leaves the slide untouched, and the options are read
                // only after OK.
                if (OfficeModalHelper.ShowDialog(dlg, null) != DialogResult.OK)
                    return;

                ApplyToLines(app, lines, dlg.Options);
            }
        }

        /// <summary>
        /// Keeps the primary selection's order and returns an empty list when nothing qualifies.
        /// </summary>
        public static List<PptShape> CollectLineLikeShapes(Application app)
        {
            List<PptShape> result = new List<PptShape>();
            foreach (PptShape shape in ShapePictureHelper.CollectPrimarySelectedShapes(app))
            {
                if (IsLineLike(shape))
                    result.Add(shape);
            }

            return result;
        }

        /// <summary>
        /// Runs three checks in order, each wrapped so a COM failure just moves on: the raw shape
        /// type is in a fixed set, ConnectorFormat can be read, or the shape has at least two path
        /// nodes.
        /// </summary>
        public static bool IsLineLike(PptShape shape)
        {
            if (shape == null)
                return false;

            try
            {
                // The type is read dynamically and cast to int so it can be compared with raw
                // enumeration values.
                dynamic st = shape.Type;
                int t = (int)st;
                if (t == 9 || t == 24 || t == 5)
                    return true;
            }
            catch
            {
                // ignore
            }

            try
            {
                // Reading ConnectorFormat throws on shapes that are not connectors, so reaching
                // the return means the property exists.
                dynamic cf = shape.ConnectorFormat;
                _ = cf;
                return true;
            }
            catch
            {
                // ignore
            }

            try
            {
                // Two or more nodes mark a path shape; an exception here ends the checks with
                // false.
                dynamic nodes = shape.Nodes;
                return (int)nodes.Count >= 2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// All given lines are merged into one picture, and path position is measured along the
        /// concatenated segment list. Throws when the list is empty or when no shape yields a
        /// usable segment.
        /// </summary>
        public static PptShape ApplyToLines(Application app, System.Collections.Generic.IList<PptShape> lines, SchematicLightPathOptions options)
        {
            if (lines == null || lines.Count == 0)
                throw new InvalidOperationException("没有可用的线条。");

            options = options ?? new SchematicLightPathOptions();
            // The slide comes from the active window's view, and the slide size later clips the
            // output box.
            Slide slide = (Slide)app.ActiveWindow.View.Slide;
            Presentation pres = (Presentation)slide.Parent;
            float slideW = (float)pres.PageSetup.SlideWidth;
            float slideH = (float)pres.PageSetup.SlideHeight;

            // Each entry is a start/end pair in slide points. Order matters because RenderBeams
            // assigns path position cumulatively in list order.
            List<Tuple<PointF, PointF>> segments = new List<Tuple<PointF, PointF>>();
            foreach (PptShape line in lines)
                AppendPathSegments(line, segments);

            if (segments.Count == 0)
                throw new InvalidOperationException("无法读取路径端点（请选中直线、折线连接符或开放曲线）。");

            // Read before the coordinate shift below, so the rectangles are in slide points, the
            // same frame as the segments.
            List<RectangleF> glassPt = CollectGlassLikeRects(app, lines);

            float minX, minY, maxX, maxY;
            ComputeSegmentsBounds(segments, out minX, out minY, out maxX, out maxY);

            // Padding leaves room for the glow. Example: CoreWidthPt 4 and BloomScale 2 give
            // 4·2.6·0.85 = 8.84, so the 18 pt floor wins. With core 6, bloom 5 and FloorGlow on,
            // 25.5 rises to 6·5·1.35 = 40.5.
            float pad = Math.Max(18f, options.CoreWidthPt * Math.Max(2.6f, options.BloomScale) * 0.85f);
            if (options.FloorGlow)
                pad = Math.Max(pad, options.CoreWidthPt * options.BloomScale * 1.35f);

            // The padded box is clipped to the slide, so glow past a slide edge is cut off. Each
            // side is at least 8 pt, so AddPicture never gets a degenerate box.
            float outLeft = Math.Max(0f, minX - pad);
            float outTop = Math.Max(0f, minY - pad);
            float outRight = Math.Min(slideW, maxX + pad);
            float outBottom = Math.Min(slideH, maxY + pad);
            float outW = Math.Max(8f, outRight - outLeft);
            float outH = Math.Max(8f, outBottom - outTop);

            // Moves segments into the picture's local frame with (0,0) at its top-left, so
            // RenderBeams only has to multiply by pxPerPt.
            for (int i = 0; i < segments.Count; i++)
            {
                PointF a = segments[i].Item1;
                PointF b = segments[i].Item2;
                segments[i] = Tuple.Create(
                    new PointF(a.X - outLeft, a.Y - outTop),
                    new PointF(b.X - outLeft, b.Y - outTop));
            }

            if (glassPt != null && glassPt.Count > 0)
            {
                // Glass rectangles get the same offset so they stay aligned with the beams.
                for (int gi = 0; gi < glassPt.Count; gi++)
                {
                    RectangleF r = glassPt[gi];
                    glassPt[gi] = new RectangleF(r.X - outLeft, r.Y - outTop, r.Width, r.Height);
                }
            }

            // RenderScale is clamped to [1.25, 3], and 96/72 converts points to pixels at 96 DPI.
            // At scale 2 that is about 2.667 px per point, so a 300 pt wide box renders 800 px
            // wide.
            float scale = Math.Max(1.25f, Math.Min(3f, options.RenderScale));
            float pxPerPt = (96f / 72f) * scale;
            int wPx = Math.Max(64, (int)Math.Round(outW * pxPerPt));
            int hPx = Math.Max(64, (int)Math.Round(outH * pxPerPt));

            // Caps the bitmap at 40 million pixels. Both sides shrink by sqrt(cap/area), keeping
            // the aspect ratio: 10000×8000 becomes 7071×5656. pxPerPt is then recomputed from the
            // new width so segment coordinates still match the image.
            long maxPixels = 40000000L;
            if ((long)wPx * (long)hPx > maxPixels)
            {
                float shrink = (float)Math.Sqrt(maxPixels / ((double)wPx * (double)hPx));
                wPx = Math.Max(64, (int)(wPx * shrink));
                hPx = Math.Max(64, (int)(hPx * shrink));
                pxPerPt = wPx / outW;
            }

            // Declared outside the try so the finally block can delete the temp file whether or
            // not insertion succeeds. It is still null if rendering fails before the name is
            // built.
            string path = null;
            try
            {
                using (Mat rgba = RenderBeams(wPx, hPx, pxPerPt, segments, glassPt, options))
                {
                    // A new GUID in each file name keeps concurrent or repeated runs from
                    // overwriting each other's image.
                    path = Path.Combine(Path.GetTempPath(), "evneria_lightpath_" + Guid.NewGuid().ToString("N") + ".png");
                    Cv2.ImWrite(path, rgba);
                }

                dynamic shapes = ((dynamic)slide).Shapes;
                // AddPicture with LinkToFile false and SaveWithDocument true embeds a copy of the
                // image, which is why the temp file can be deleted afterwards.
                dynamic picShape = shapes.AddPicture(path, MsoFalse, MsoTrue, outLeft, outTop, outW, outH);
                try
                {
                    // Position and size are set again with the aspect lock off so the picture
                    // exactly covers the padded box. Failures here are ignored so the inserted
                    // picture is still tagged and returned.
                    picShape.LockAspectRatio = MsoFalse;
                    picShape.Left = outLeft;
                    picShape.Top = outTop;
                    picShape.Width = outW;
                    picShape.Height = outH;
                    picShape.ZOrder(0);
                }
                catch
                {
                    // ignore
                }

                PptShape outShape = (PptShape)picShape;
                // Two tags mark the result: a light-path flag and a general schematic-effect kind.
                SchematicPictureIo.SetTag(outShape, TagLightPath, "1");
                SchematicPictureIo.SetTag(outShape, "EVNERIA_SCHEMATIC_FX", "light_path");

                // Source lines are only hidden, not deleted, so they stay on the slide. A failure
                // on one line does not stop the others.
                if (options.HideSourceLines)
                {
                    foreach (PptShape line in lines)
                    {
                        try
                        {
                            dynamic dl = line;
                            dl.Visible = MsoFalse;
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }

                return outShape;
            }
            finally
            {
                // Runs after insertion and also when rendering or insertion throws.
                SchematicPictureIo.TryDelete(path);
            }
        }

        /// <summary>
        /// Returns slide-point rectangles for selected shapes that act as glass: not one of the
        /// beam lines, not line-like, at least 4 pt on each side, and either filled with
        /// transparency above 0.12 or with no visible fill. Any COM error skips just that shape.
        /// </summary>
        private static List<RectangleF> CollectGlassLikeRects(Application app, IList<PptShape> lines)
        {
            List<RectangleF> rects = new List<RectangleF>();
            // Ids of the beam shapes, used so none of them is ever treated as glass.
            HashSet<int> lineIds = new HashSet<int>();
            foreach (PptShape line in lines)
            {
                try
                {
                    lineIds.Add(line.Id);
                }
                catch
                {
                    // ignore
                }
            }

            foreach (PptShape shape in ShapePictureHelper.CollectPrimarySelectedShapes(app))
            {
                try
                {
                    if (lineIds.Contains(shape.Id) || IsLineLike(shape))
                        continue;

                    float left = (float)shape.Left;
                    float top = (float)shape.Top;
                    // Absolute values keep the size test and rectangle valid even if a negative
                    // dimension is read.
                    float w = Math.Abs((float)shape.Width);
                    float h = Math.Abs((float)shape.Height);
                    if (w < 4f || h < 4f)
                        continue;

                    bool isGlass = false;
                    try
                    {
                        // Either fill check alone is enough to mark the shape as glass.
                        if ((float)shape.Fill.Transparency > 0.12f)
                            isGlass = true;
                    }
                    catch
                    {
                        // ignore
                    }

                    try
                    {
                        if ((int)shape.Fill.Visible == MsoFalse)
                            isGlass = true;
                    }
                    catch
                    {
                        // ignore
                    }

                    if (isGlass)
                        rects.Add(new RectangleF(left, top, w, h));
                }
                catch
                {
                    // ignore
                }
            }

            return rects;
        }

        /// <summary>
        /// Point sources are tried in a fixed order: freeform cut anchors, freeform slide anchors,
        /// open polyline control points, then a sampled open path. The first source with at least
        /// two points wins. Its points are calibrated, re-centered on the shape, simplified and
        /// split into segments. Straight end points are the fallback when segs is still empty.
        /// </summary>
        private static void AppendPathSegments(PptShape shape, List<Tuple<PointF, PointF>> segs)
        {
            if (shape == null || segs == null)
                return;

            List<ValueTuple<float, float>> pts = null;

            if (ShapeCurvePathSampler.TryReadFreeformCutAnchors(shape, out List<ValueTuple<float, float>> cutAll) && cutAll != null && cutAll.Count >= 2)
                pts = cutAll;
            else if (ShapeCurvePathSampler.TryReadFreeformSlideAnchors(shape, out List<ValueTuple<float, float>> slideAll) && slideAll != null && slideAll.Count >= 2)
                pts = slideAll;
            else if (ShapeCurvePathSampler.TryReadOpenPolylineControlPoints(shape, out List<ValueTuple<float, float>> polyRaw) && polyRaw != null && polyRaw.Count >= 2)
                pts = polyRaw;

            if (pts == null || pts.Count < 2)
            {
                // Sampling is used only when no anchor or control-point list was readable; 14 is
                // passed as the sampling parameter.
                if (ShapeCurvePathSampler.TrySampleOpenPolylinePath(shape, 14f, out List<ValueTuple<float, float>> sampled)
                    && sampled != null && sampled.Count >= 2)
                    pts = sampled;
            }

            if (pts != null && pts.Count >= 2)
            {
                // The calibration result is discarded; the points list is passed in so the
                // calibration can adjust it.
                ShapeCurvePathSampler.TryCalibratePathPolylineToShape(shape, pts, out _);
                ForceAlignPathCenterToShape(shape, pts);
                // Interior points that barely bend are removed, so a sampled straight run becomes
                // one segment that glows continuously instead of as many short pieces.
                pts = SimplifyCollinear(pts, 0.02f);
                AppendPolylineAsSegments(pts, segs);
                if (segs.Count > 0)
                    return;
            }

            if (TryReadStraightEnds(shape, out PointF p0, out PointF p1))
                segs.Add(Tuple.Create(p0, p1));
        }

        /// <summary>
        /// Consecutive points become segments. Pairs with squared length under 0.2 (about 0.45 pt)
        /// are skipped, so repeated points add nothing.
        /// </summary>
        private static void AppendPolylineAsSegments(IList<ValueTuple<float, float>> pts, List<Tuple<PointF, PointF>> segs)
        {
            if (pts == null || segs == null || pts.Count < 2)
                return;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                PointF a = new PointF(pts[i].Item1, pts[i].Item2);
                PointF b = new PointF(pts[i + 1].Item1, pts[i + 1].Item2);
                float dx = b.X - a.X;
                float dy = b.Y - a.Y;
                if (dx * dx + dy * dy < 0.2f)
                    continue;
                segs.Add(Tuple.Create(a, b));
            }
        }

        /// <summary>
        /// Computes the box around both ends of every segment. A null or empty list gives all zeros
        /// instead of the MaxValue/MinValue seeds.
        /// </summary>
        private static void ComputeSegmentsBounds(IList<Tuple<PointF, PointF>> segs, out float minX, out float minY, out float maxX, out float maxY)
        {
            minX = minY = float.MaxValue;
            maxX = maxY = float.MinValue;
            if (segs == null)
            {
                minX = minY = maxX = maxY = 0f;
                return;
            }

            foreach (Tuple<PointF, PointF> seg in segs)
            {
                minX = Math.Min(minX, Math.Min(seg.Item1.X, seg.Item2.X));
                minY = Math.Min(minY, Math.Min(seg.Item1.Y, seg.Item2.Y));
                maxX = Math.Max(maxX, Math.Max(seg.Item1.X, seg.Item2.X));
                maxY = Math.Max(maxY, Math.Max(seg.Item1.Y, seg.Item2.Y));
            }

            // minX can exceed maxX only when the loop saw no segment.
            if (minX > maxX)
                minX = minY = maxX = maxY = 0f;
        }

        /// <summary>
        /// 强制将折线外接框中心对齐到形状外接矩形中心。
        /// </summary>
        private static void ForceAlignPathCenterToShape(PptShape shape, List<ValueTuple<float, float>> path)
        {
            // Shifts the whole path only when the centers differ by at least 1.5 on either axis.
            // Example: a path centered at (100,50) and a shape centered at (103,50) give dx = 3,
            // so every point moves 3 to the right.
            if (shape == null || path == null || path.Count < 2)
                return;
            ShapeCurvePathSampler.ComputePolylineBounds(path, out float pMinX, out float pMinY, out float pMaxX, out float pMaxY);
            ShapeCurvePathSampler.TryGetShapeSlideAxisBounds(shape, out float sMinX, out float sMinY, out float sMaxX, out float sMaxY);
            float dx = (sMinX + sMaxX) * 0.5f - (pMinX + pMaxX) * 0.5f;
            float dy = (sMinY + sMaxY) * 0.5f - (pMinY + pMaxY) * 0.5f;
            if (Math.Abs(dx) < 1.5f && Math.Abs(dy) < 1.5f)
                return;
            for (int i = 0; i < path.Count; i++)
            {
                ValueTuple<float, float> p = path[i];
                path[i] = new ValueTuple<float, float>(p.Item1 + dx, p.Item2 + dy);
            }
        }

        /// <summary>
        /// Tries the shape's Line begin/end coordinates first and accepts them when the length is
        /// at least 0.5. Otherwise it uses the box diagonal from Left/Top/Width/Height, with the
        /// flip flags swapping the x or y ends. Returns false when any read fails or the diagonal
        /// is too short.
        /// </summary>
        private static bool TryReadStraightEnds(PptShape shape, out PointF a, out PointF b)
        {
            a = PointF.Empty;
            b = PointF.Empty;
            try
            {
                dynamic s = shape;
                try
                {
                    PointF begin = new PointF((float)s.Line.BeginX, (float)s.Line.BeginY);
                    PointF end = new PointF((float)s.Line.EndX, (float)s.Line.EndY);
                    a = begin;
                    b = end;
                    if ((end.X - begin.X) * (end.X - begin.X) + (end.Y - begin.Y) * (end.Y - begin.Y) >= 0.25f)
                        return true;
                }
                catch
                {
                    // fall through
                }

                float left = (float)shape.Left;
                float top = (float)shape.Top;
                float w = (float)shape.Width;
                float h = (float)shape.Height;
                bool hf = false;
                bool vf = false;
                try
                {
                    hf = (int)s.HorizontalFlip == MsoTrue;
                    vf = (int)s.VerticalFlip == MsoTrue;
                }
                catch
                {
                    // ignore
                }

                // Example: left 10, top 20, width 100, height 0 with only a horizontal flip gives
                // a = (110,20) and b = (10,20), so the beam runs right to left.
                a = new PointF(hf ? left + w : left, vf ? top + h : top);
                b = new PointF(hf ? left : left + w, vf ? top : top + h);
                return (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) >= 0.25f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Four zero-filled float maps of hPx×wPx hold core (hot), sheath (body), haze and a lit
        /// mark. They are disposed here, and the returned BGRA Mat belongs to the caller.
        /// </summary>
        private static Mat RenderBeams(int wPx, int hPx, float pxPerPt, IList<Tuple<PointF, PointF>> segs, IList<RectangleF> glassPt, SchematicLightPathOptions opt)
        {
            using (Mat hot = new Mat(hPx, wPx, MatType.CV_32FC1, Scalar.All(0)))
            using (Mat body = new Mat(hPx, wPx, MatType.CV_32FC1, Scalar.All(0)))
            using (Mat haze = new Mat(hPx, wPx, MatType.CV_32FC1, Scalar.All(0)))
            using (Mat lit = new Mat(hPx, wPx, MatType.CV_32FC1, Scalar.All(0)))
            {
                // Example: BloomScale 2 gives bloomMul = 2.6·0.62 = 1.612. The core is 92% of the
                // option width in pixels, at least 2 px, and Intensity is clamped to [0.25, 2].
                float corePx = Math.Max(2f, opt.CoreWidthPt * pxPerPt * 0.92f);
                float bloomMul = Math.Max(2.6f, opt.BloomScale) * 0.62f;
                float intensity = Math.Max(0.25f, Math.Min(2f, opt.Intensity));

                List<RectangleF> glassPx = new List<RectangleF>();
                if (glassPt != null)
                {
                    foreach (RectangleF g in glassPt)
                        glassPx.Add(new RectangleF(g.X * pxPerPt, g.Y * pxPerPt, g.Width * pxPerPt, g.Height * pxPerPt));
                }

                // Cumulative pixel lengths map each segment to a slice of the normalized path.
                // With lengths 100 and 300 the slices are 0–0.25 and 0.25–1, so WidthScaleAt's
                // profile spans all segments as one path.
                float[] segLen = new float[segs.Count];
                float[] segT0 = new float[segs.Count];
                float totalLen = 0f;
                for (int i = 0; i < segs.Count; i++)
                {
                    PointF p1 = segs[i].Item1;
                    PointF p2 = segs[i].Item2;
                    float dx = (p2.X - p1.X) * pxPerPt;
                    float dy = (p2.Y - p1.Y) * pxPerPt;
                    segLen[i] = (float)Math.Sqrt(dx * dx + dy * dy);
                    segT0[i] = totalLen;
                    totalLen += segLen[i];
                }

                // Keeps the path-position divisions finite when every segment is shorter than a
                // pixel.
                if (totalLen < 1f)
                    totalLen = 1f;

                // maxY is the lowest path point on screen, because image y grows downward.
                float maxY = 0f;
                foreach (Tuple<PointF, PointF> seg in segs)
                    maxY = Math.Max(maxY, Math.Max(seg.Item1.Y, seg.Item2.Y) * pxPerPt);

                // The floor sits below the lowest point by max(10, 0.55·diam) px, capped 2 px
                // above the bottom edge. Example: core 8 px with bloomMul 1.612 gives diam =
                // max(19.2, 12.9) = 19.2, so the offset is 10.56 px.
                float diamPx = Math.Max(corePx * 2.4f, corePx * bloomMul);
                float floorY = Math.Min(hPx - 2f, maxY + Math.Max(10f, diamPx * 0.55f));

                for (int i = 0; i < segs.Count; i++)
                {
                    Tuple<PointF, PointF> seg = segs[i];
                    PointF a = new PointF(seg.Item1.X * pxPerPt, seg.Item1.Y * pxPerPt);
                    PointF b = new PointF(seg.Item2.X * pxPerPt, seg.Item2.Y * pxPerPt);
                    float t0 = segT0[i] / totalLen;
                    float t1 = (segT0[i] + segLen[i]) / totalLen;
                    // Only the path's outer start and end fade, so joints between segments keep
                    // full strength and bends show no dark notch.
                    bool softFirst = i == 0;
                    bool softLast = i == segs.Count - 1;

                    StampBeam(hot, body, haze, lit, a, b, corePx, bloomMul, intensity, glassPx, BeamStampMode.Main, opt, t0, t1, softFirst, softLast);

                    if (opt.FloorGlow)
                    {
                        // Mirrors about the floor line with y' = 2·floorY − y, so a point 20 px
                        // above the floor lands 20 px below it. The reflection is slightly
                        // narrower, wider in bloom and 0.38 as strong.
                        PointF r1 = new PointF(a.X, 2f * floorY - a.Y);
                        PointF r2 = new PointF(b.X, 2f * floorY - b.Y);
                        StampBeam(hot, body, haze, lit, r1, r2, corePx * 0.85f, bloomMul * 1.05f, intensity * 0.38f, glassPx, BeamStampMode.Reflection, opt, t0, t1, softFirst, softLast);

                        // The floor wash flattens the segment onto the floor line and adds only
                        // haze, with a thin core, wide bloom, 0.14 intensity, faded ends and no
                        // glass boost.
                        PointF s1 = new PointF(a.X, floorY);
                        PointF s2 = new PointF(b.X, floorY);
                        StampBeam(hot, body, haze, lit, s1, s2, corePx * 0.25f, bloomMul * 1.25f, intensity * 0.14f, null, BeamStampMode.FloorWash, opt, t0, t1, true, true);
                    }
                }

                return EnergyToAdditiveBgra(hot, body, haze, lit, opt.BeamColor);
            }
        }

        /// <summary>
        /// 沿参数 t∈[0,1] 的束宽倍率。
        /// </summary>
        internal static float WidthScaleAt(SchematicLightPathOptions opt, float t)
        {
            if (opt == null)
                return 1f;

            t = Clamp01(t);
            // tf, the narrowest multiplier, is clamped to [0.02, 0.45], and FocusT marks where
            // along the path the narrowest point sits.
            float tf = System.Math.Max(0.02f, System.Math.Min(0.45f, opt.FocusCoreScale));

            float t0 = Clamp01(opt.FocusT);
            switch (opt.WidthProfile)
            {
                // Any profile other than the two cases below keeps a constant width.
                default:
                    return 1f;

                case SchematicLightPathWidthProfile.Converge:
                {
                    // Converge eases from 1 down to tf at FocusT and stays at tf afterwards. A
                    // FocusT near zero makes u = 1, so the whole path returns tf. Example: tf 0.2,
                    // FocusT 0.5, t 0.25 gives u 0.5, smoothstep 0.5 and width 0.6.
                    if (t <= t0 || t0 <= 1e-4f)
                    {
                        float u = t0 <= 1e-4f ? 1f : t / System.Math.Max(1e-4f, t0);
                        return Lerp(1f, tf, Smooth01(u));
                    }

                    return tf;
                }

                case SchematicLightPathWidthProfile.ThroughLens:
                {
                    if (t <= t0)
                    {
                        float u = t0 <= 1e-4f ? 1f : t / System.Math.Max(1e-4f, t0);
                        return Lerp(1f, tf, Smooth01(u));
                    }

                    // ThroughLens narrows the same way, then widens back to 1 at t = 1. With tf
                    // 0.2 and FocusT 0.5, t = 0.75 gives 0.6. A FocusT of 0.999 or more makes u1 =
                    // 1, returning 1 past the focus.
                    float u1 = t0 >= 0.999f ? 1f : (t - t0) / System.Math.Max(1e-4f, 1f - t0);
                    return Lerp(tf, 1f, Smooth01(u1));
                }
            }
        }

        /// <summary>横向切片预览，便于在配置窗中快速看束宽轮廓。</summary>
        public static void WriteProfilePreviewPng(string filePath, SchematicLightPathOptions opt, int widthPx = 960, int heightPx = 320)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException("filePath");

            opt = opt ?? new SchematicLightPathOptions();
            widthPx = Math.Max(240, widthPx);
            heightPx = Math.Max(120, heightPx);

            // Uses a fixed 3 px per point and one horizontal segment through the middle, inset 40
            // px from each side, so the preview core width equals the option width in points times
            // 3.
            float pxPerPt = 3f;
            float inset = 40f / pxPerPt;
            float y = heightPx * 0.5f / pxPerPt;
            float x0 = inset;
            float x1 = widthPx / pxPerPt - inset;

            List<Tuple<PointF, PointF>> seg = new List<Tuple<PointF, PointF>>
            {
                Tuple.Create(new PointF(x0, y), new PointF(x1, y))
            };

            using (Mat rgba = RenderBeams(widthPx, heightPx, pxPerPt, seg, null, opt))
            using (Mat bgra = new Mat())
            {
                Cv2.CvtColor(rgba, bgra, ColorConversionCodes.BGRA2BGR);
                Mat alpha = new Mat();
                // Alpha-composites the beam over a dark gray backdrop. Example: alpha 128 (0.502)
                // over 18 with beam 255 gives about 137. Pixels with alpha under 0.01 keep the
                // backdrop.
                Cv2.ExtractChannel(rgba, alpha, 3);
                Mat backdrop = new Mat(heightPx, widthPx, MatType.CV_8UC3, new Scalar(18, 18, 18));
                try
                {
                    for (int row = 0; row < heightPx; row++)
                    {
                        for (int col = 0; col < widthPx; col++)
                        {
                            float aa = alpha.Get<byte>(row, col) / 255f;
                            if (aa < 0.01f)
                                continue;
                            Vec3b bgI = bgra.Get<Vec3b>(row, col);
                            Vec3b bgB = backdrop.Get<Vec3b>(row, col);
                            backdrop.Set(row, col, new Vec3b(
                                (byte)Clamp(bgB.Item0 * (1f - aa) + bgI.Item0 * aa, 0f, 255f),
                                (byte)Clamp(bgB.Item1 * (1f - aa) + bgI.Item1 * aa, 0f, 255f),
                                (byte)Clamp(bgB.Item2 * (1f - aa) + bgI.Item2 * aa, 0f, 255f)));
                        }
                    }

                    // For narrowing profiles a gray vertical marker shows the focus. Example:
                    // width 960 and FocusT 0.5 give x0 = 13.33 and x1 = 306.67 points, so the
                    // marker is at 480 px.
                    if (opt.WidthProfile != SchematicLightPathWidthProfile.Parallel)
                    {
                        float sx = (x0 + (x1 - x0) * Clamp01(opt.FocusT)) * pxPerPt;
                        Cv2.Line(backdrop, new OpenCvSharp.Point((int)sx, 8), new OpenCvSharp.Point((int)sx, heightPx - 8), new Scalar(70, 70, 70), 1, LineTypes.AntiAlias);
                    }

                    Cv2.ImWrite(filePath, backdrop);
                }
                finally
                {
                    // alpha and backdrop are not in using blocks, so they are released here.
                    alpha.Dispose();
                    backdrop.Dispose();
                }
            }
        }

        private static float Lerp(float a, float b, float t)
        {
            // t is clamped, so the result always lies between a and b.
            return a + (b - a) * Clamp01(t);
        }

        /// <summary>
        /// Adds one segment's glow to the maps in pixel space. hot and body keep a per-pixel
        /// maximum, so overlapping ends at joints do not double. haze adds up. pathT0/pathT1 map
        /// local t onto whole-path position for the width profile. Reflection mode scales strength
        /// by 0.55 and hazes more. FloorWash writes haze only.
        /// </summary>
        private static void StampBeam(
            Mat hot,
            Mat body,
            Mat haze,
            Mat litMap,
            PointF p1,
            PointF p2,
            float corePxMax,
            float bloomMul,
            float intensity,
            IList<RectangleF> glassPx,
            BeamStampMode mode,
            SchematicLightPathOptions opt,
            float pathT0,
            float pathT1,
            bool fadeStart = true,
            bool fadeEnd = true)
        {
            // Nothing is drawn for a missing map, non-positive intensity or a segment shorter than
            // 0.5 px, which also keeps len2 nonzero for DistToSegment.
            if (hot == null || body == null || haze == null || litMap == null || intensity <= 0f)
                return;

            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;
            float len2 = dx * dx + dy * dy;
            if (len2 < 0.25f)
                return;

            float len = (float)Math.Sqrt(len2);
            corePxMax = Math.Max(0.8f, corePxMax);
            bloomMul = Math.Max(1.5f, bloomMul);
            opt = opt ?? new SchematicLightPathOptions();
            Mat.Indexer<float> hotI = hot.GetGenericIndexer<float>();
            Mat.Indexer<float> bodyI = body.GetGenericIndexer<float>();
            Mat.Indexer<float> hzI = haze.GetGenericIndexer<float>();
            Mat.Indexer<float> litI = litMap.GetGenericIndexer<float>();

            // The widest width multiplier is sampled at seven path positions (both ends, the
            // middle and four interior points). It is used only to size the pixel window and the
            // tip fade.
            float maxScale = Math.Max(WidthScaleAt(opt, pathT0), Math.Max(WidthScaleAt(opt, pathT1), WidthScaleAt(opt, 0.5f * (pathT0 + pathT1))));
            for (int sample = 1; sample <= 4; sample++)
            {
                float tZ = pathT0 + (pathT1 - pathT0) * (sample / 5f);
                maxScale = Math.Max(maxScale, WidthScaleAt(opt, tZ));
            }

            float diamPxFromFormula = Math.Max(corePxMax * maxScale * 2.4f, corePxMax * maxScale * bloomMul);
            float diamScreenPx = diamPxFromFormula * 1.1f;
            // Example: length 200 px and formula diameter 20 (22 after the 1.1 factor) give fade =
            // min(16, 7.04) = 7.04 px. The window pad is ceil(22 + 3) = 25 px.
            float fade = Math.Max(3f, Math.Min(len * 0.08f, diamScreenPx * 0.32f));
            int pad = (int)Math.Ceiling(diamScreenPx + 3f);
            // The window is clipped to the image and is empty when the segment lies wholly outside
            // it.
            int minX = Math.Max(0, (int)Math.Floor(Math.Min(p1.X, p2.X)) - pad);
            int maxX = Math.Min(hot.Cols - 1, (int)Math.Ceiling(Math.Max(p1.X, p2.X)) + pad);
            int minY = Math.Max(0, (int)Math.Floor(Math.Min(p1.Y, p2.Y)) - pad);
            int maxY = Math.Min(hot.Rows - 1, (int)Math.Ceiling(Math.Max(p1.Y, p2.Y)) + pad);
            if (minX > maxX || minY > maxY)
                return;

            for (int iy = minY; iy <= maxY; iy++)
            {
                for (int ix = minX; ix <= maxX; ix++)
                {
                    float px = ix + 0.5f;
                    float py = iy + 0.5f;
                    float dist, t;
                    // Distances are measured from pixel centers. t is clamped to the segment, so
                    // pixels beyond an end measure to that end point, giving rounded caps.
                    DistToSegment(px, py, p1.X, p1.Y, dx, dy, len2, out dist, out t);

                    float pathT = pathT0 + (pathT1 - pathT0) * t;
                    // scale is the local core width in pixels, at least 0.55. Example: core 8,
                    // multiplier 1 and bloomMul 1.612 give bloom 19.2, main core sigma 4.4, body
                    // sigma max(7.7, 10.8) = 10.8 and wash radius 19.58.
                    float scale = Math.Max(0.55f, corePxMax * WidthScaleAt(opt, pathT));
                    float widthMul = scale;
                    float localBloom = Math.Max(widthMul * 2.4f, widthMul * bloomMul);
                    float localCore = Math.Max(1.0f, widthMul * (mode == BeamStampMode.Main ? 0.55f : 0.58f));
                    float localBodySigma = Math.Max(localCore * 1.75f, widthMul * 1.35f);
                    float localWash = localBloom * 1.02f;

                    if (dist > localWash)
                        continue;

                    // The tip fade uses distance along this segment alone, so only ends flagged
                    // for fading darken.
                    float tipFade = SoftTip(t * len, len, fade, fadeStart, fadeEnd);
                    // When both ends fade, strength rises from 0.92 at the ends to 1.08 at the
                    // middle; otherwise it stays flat.
                    float pathBoost = (fadeStart && fadeEnd) ? (0.92f + 0.16f * (float)Math.Sin(Math.PI * Clamp01(t))) : 1f;
                    float u = Clamp01(t);
                    // A slow sine bulge plus a fast ripple, clamped to [0.7, 1.15], makes the haze
                    // uneven along the length.
                    float taper = 0.85f + 0.12f * (float)Math.Sin(Math.PI * u) + 0.08f * (float)Math.Sin(u * 18f + 0.5f);
                    taper = Clamp(taper, 0.7f, 1.15f);
                    // The hash of pixel and position jitters the haze radius between 0.92 and 1.04
                    // of the wash radius, roughening the haze edge the same way on every render.
                    float wobbleSeed = HashNoise(ix, iy, (int)(t * 1000f));
                    float wobbleR = localWash * (0.92f + 0.12f * wobbleSeed);
                    float nd = dist / System.Math.Max(0.001f, localBloom);
                    // A stretched exponential falloff is cut smoothly to zero at nd ≈ 0.95 and
                    // then squared to steepen it. washEdge is zero inside 0.95 body sigma, so haze
                    // forms a ring outside the body.
                    float profileGlow = (float)Math.Exp(-Math.Pow(nd, 1.35)) * (1f - Smooth01(Math.Min(1f, nd * 1.05f)));
                    profileGlow *= profileGlow;
                    profileGlow *= taper;
                    float washEdge = Smooth01(Clamp01((dist - localBodySigma * 0.95f) / Math.Max(1.2f, localBloom * 0.4f)));
                    profileGlow *= washEdge;

                    if (mode == BeamStampMode.FloorWash)
                    {
                        if (dist <= wobbleR)
                            hzI[iy, ix] = hzI[iy, ix] + profileGlow * intensity * tipFade * pathBoost * 0.55f;
                        continue;
                    }

                    float onGlass = 1f;
                    // Main beams crossing any glass rectangle get 1.55× strength and 1.12× haze,
                    // which brightens the beam inside translucent boxes.
                    if (glassPx != null && glassPx.Count > 0 && mode == BeamStampMode.Main)
                    {
                        for (int gi = 0; gi < glassPx.Count; gi++)
                        {
                            RectangleF gr = glassPx[gi];
                            if (px >= gr.Left && px <= gr.Right && py >= gr.Top && py <= gr.Bottom)
                            {
                                onGlass = 1.55f;
                                break;
                            }
                        }
                    }

                    float strength = intensity * tipFade * pathBoost * onGlass;
                    if (mode == BeamStampMode.Reflection)
                        strength *= 0.55f;

                    if (dist <= localWash)
                    {
                        // The core is a Gaussian with sigma localCore, sharpened by the 1.08
                        // power. The body is a wider Gaussian minus 28% of the core, dimmed to 35%
                        // on the axis and reaching full strength near 1.15 core sigma, so it forms
                        // a sheath around the core.
                        float coreProfile = (float)Math.Exp(-(dist * dist) / (2f * localCore * localCore));
                        coreProfile = (float)Math.Pow(coreProfile, 1.08);
                        float bodyProfile = (float)Math.Exp(-(dist * dist) / (2f * localBodySigma * localBodySigma));
                        bodyProfile = System.Math.Max(0f, bodyProfile - coreProfile * 0.28f);
                        bodyProfile *= 0.35f + 0.65f * Smooth01(Clamp01(dist / Math.Max(0.9f, localCore * 1.15f)));
                        hotI[iy, ix] = Math.Max(hotI[iy, ix], coreProfile * 2.55f * strength);
                        bodyI[iy, ix] = Math.Max(bodyI[iy, ix], bodyProfile * 1.55f * strength);
                    }
                    if (dist <= wobbleR)
                    {
                        float hazeAdd = profileGlow * (mode == BeamStampMode.Reflection ? 0.28f : 0.18f) * intensity * tipFade * pathBoost;
                        if (onGlass > 1f)
                            hazeAdd *= 1.12f;
                        hzI[iy, ix] = hzI[iy, ix] + hazeAdd;
                    }
                    // Marks every pixel touched by a Main or Reflection stamp.
                    litI[iy, ix] = 0.5f;
                }
            }
        }

        /// <summary>
        /// Projects the point onto the segment and clamps the projection to [0, 1]. Example: a =
        /// (0,0), d = (10,0) and p = (4,3) give t = 0.4 and dist = 3. len2 must be nonzero.
        /// </summary>
        private static void DistToSegment(float px, float py, float ax, float ay, float dx, float dy, float len2, out float dist, out float t)
        {
            t = ((px - ax) * dx + (py - ay) * dy) / len2;
            if (t < 0f)
                t = 0f;
            else if (t > 1f)
                t = 1f;

            float cx = ax + t * dx;
            float cy = ay + t * dy;
            float ex = px - cx;
            float ey = py - cy;
            dist = (float)Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Mixes the three integers with wrapping multiplies and shifts and keeps the low 16 bits
        /// scaled to [0, 1]. The same inputs always give the same value.
        /// </summary>
        private static float HashNoise(int x, int y, int seed)
        {
            int h = unchecked(x * 374761393 + y * 668265263 + seed * 1274126177);
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1274126177);
            return (float)((uint)(h ^ (int)((uint)h >> 16)) & 0xFFFFu) / 65535f;
        }

        /// <summary>
        /// A smoothstep ramp over fade pixels at each enabled end, taking the minimum of the two.
        /// Example: fade 10 with s = 5 gives 0.5, and len 200 with s = 195 also gives 0.5. Returns
        /// 1 when fade or len is at most 1.
        /// </summary>
        private static float SoftTip(float s, float len, float fade, bool fadeStart, bool fadeEnd)
        {
            if (!fadeStart && !fadeEnd)
                return 1f;
            if (fade <= 1f || len <= 1f)
                return 1f;

            float a = 1f;
            float b = 1f;
            if (fadeStart)
            {
                a = Clamp01(s / fade);
                a = a * a * (3f - 2f * a);
            }

            if (fadeEnd)
            {
                b = Clamp01((len - s) / fade);
                b = b * b * (3f - 2f * b);
            }

            return Math.Min(a, b);
        }

        /// <summary>
        /// Greedy pass that compares each interior point with the last kept point and the next
        /// original point. It drops the point when |cross| ≤ areaEps·|v1|·|v2|, meaning the sine of
        /// the turn is at most areaEps. (0,0),(5,0.02),(10,0) drops the middle point. The first and
        /// last points are always kept.
        /// </summary>
        private static List<ValueTuple<float, float>> SimplifyCollinear(List<ValueTuple<float, float>> pts, float areaEps)
        {
            if (pts == null || pts.Count <= 2)
                return pts;

            List<ValueTuple<float, float>> o = new List<ValueTuple<float, float>>();
            o.Add(pts[0]);
            for (int i = 1; i < pts.Count - 1; i++)
            {
                ValueTuple<float, float> pre = o[o.Count - 1];
                ValueTuple<float, float> c = pts[i];
                ValueTuple<float, float> nx = pts[i + 1];
                float v1x = c.Item1 - pre.Item1;
                float v1y = c.Item2 - pre.Item2;
                float v2x = nx.Item1 - c.Item1;
                float v2y = nx.Item2 - c.Item2;
                float cross = Math.Abs(v1x * v2y - v1y * v2x);
                float l = (float)Math.Sqrt((v1x * v1x + v1y * v1y) * (v2x * v2x + v2y * v2y));
                // A near-zero length product would make the test meaningless, so such points are
                // kept.
                if (l < 1e-4f || cross > areaEps * l)
                    o.Add(c);
            }

            o.Add(pts[pts.Count - 1]);
            return o;
        }

        private static float Smooth01(float u)
        {
            // Smoothstep 3u² − 2u³ after clamping: 0.25 maps to 0.15625 and 0.5 stays 0.5.
            u = Clamp01(u);
            return u * u * (3f - 2f * u);
        }

        private static float Clamp01(float v)
        {
            return Clamp(v, 0f, 1f);
        }

        private static float Clamp(float v, float lo, float hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>
        /// Energies are capped per pixel (hot 3, body 2.2, haze 1.8), and near-zero pixels become
        /// fully transparent. Color depends on the hot share of hot+body. Each map's alpha is 1 −
        /// exp(−k·e) scaled to its own maximum, and the three are combined as 1 − Π(1 − a), capped
        /// at 0.97. Bytes are written in B, G, R, A order.
        /// </summary>
        private static Mat EnergyToAdditiveBgra(Mat hot, Mat body, Mat haze, Mat litMap, Color color)
        {
            Mat bgra = new Mat(hot.Rows, hot.Cols, MatType.CV_8UC4);
            float cr = color.R / 255f;
            float cg = color.G / 255f;
            float cb = color.B / 255f;
            // The beam color is pushed 1.28× away from gray before any per-pixel mixing.
            BoostSaturation(ref cr, ref cg, ref cb, 1.28f);

            Mat.Indexer<float> hI = hot.GetGenericIndexer<float>();
            Mat.Indexer<float> bI = body.GetGenericIndexer<float>();
            Mat.Indexer<float> hzI = haze.GetGenericIndexer<float>();

            for (int y = 0; y < hot.Rows; y++)
            {
                for (int x = 0; x < hot.Cols; x++)
                {
                    float h = Math.Min(3f, hI[y, x]);
                    float w = Math.Min(2.2f, bI[y, x]);
                    float z = Math.Min(1.8f, hzI[y, x]);
                    if (h < 0.004f && w < 0.006f && z < 0.008f)
                    {
                        bgra.Set(y, x, new Vec4b(0, 0, 0, 0));
                        continue;
                    }

                    float hPos = Math.Max(0f, h);
                    float wPos = Math.Max(0f, w);
                    float wSum = hPos + wPos + 1e-4f;
                    // Example: h = 1 and w = 0.5 give a share of 0.667, remapped through
                    // smoothstep and the 0.78 power to about 0.93, then capped at 0.86. At that
                    // cap the pixel is mostly the near-white hot tint.
                    float core = hPos / wSum;
                    core = Smooth01(Clamp01((core - 0.08f) / 0.72f));
                    core = (float)Math.Pow(core, 0.78);
                    core = Math.Min(0.86f, core);

                    // Three tints are mixed here: hot is 92% toward white, outer is 22% toward
                    // white with a little extra blue, and mid lies between them.
                    float hotR = Lerp(cr, 1f, 0.92f);
                    float hotG = Lerp(cg, 1f, 0.92f);
                    float hotB = Lerp(Math.Min(1f, cb * 1.03f), 1f, 0.92f);

                    float outerR = Lerp(cr, 1f, 0.22f);
                    float outerG = Lerp(cg, 1f, 0.22f);
                    float outerB = Lerp(Math.Min(1f, cb * 1.1f), 1f, 0.22f);

                    float midR = Lerp(outerR, hotR, 0.38f);
                    float midG = Lerp(outerG, hotG, 0.38f);
                    float midB = Lerp(outerB, hotB, 0.38f);

                    float blend = Smooth01(Clamp01(core / 0.62f));
                    float rr = Lerp(outerR, midR, blend);
                    float gg = Lerp(outerG, midG, blend);
                    float bb = Lerp(outerB, midB, blend);

                    rr = Lerp(rr, hotR, core);
                    gg = Lerp(gg, hotG, core);
                    bb = Lerp(bb, hotB, core);

                    // Example: h = 1, w = 0.5 and z = 0 give aHot 0.854, aBody 0.341 and aHaze 0,
                    // so aOut = 1 − 0.659·0.146 ≈ 0.904, which becomes byte 230.
                    float aHaze = (1f - (float)Math.Exp(-z * 1.25f)) * 0.038f;
                    float aBody = (1f - (float)Math.Exp(-w * 1.6f)) * 0.62f;
                    float aHot = (1f - (float)Math.Exp(-h * 2.2f)) * 0.96f;

                    float aOut = 1f - (1f - aHaze) * (1f - aBody) * (1f - aHot);
                    aOut = Math.Min(0.97f, aOut);

                    rr = Clamp01(rr);
                    gg = Clamp01(gg);
                    bb = Clamp01(bb);
                    bgra.Set(y, x, new Vec4b(
                        (byte)Math.Round(bb * 255f),
                        (byte)Math.Round(gg * 255f),
                        (byte)Math.Round(rr * 255f),
                        (byte)Math.Round(aOut * 255f)));
                }
            }

            return bgra;
        }

        /// <summary>
        /// Scales each channel's distance from its Rec. 709 luma. Pure red (1,0,0) has luma 0.2126,
        /// so red becomes 1.22, clamped to 1, and green becomes −0.06, clamped to 0. Grays are
        /// unchanged.
        /// </summary>
        private static void BoostSaturation(ref float r, ref float g, ref float b, float amount)
        {
            float luma = 0.2126f * r + 0.7152f * g + 0.0722f * b;
            r = Clamp01(luma + (r - luma) * amount);
            g = Clamp01(luma + (g - luma) * amount);
            b = Clamp01(luma + (b - luma) * amount);
        }

        /// <summary>
        /// Selects how StampBeam writes: Main fills core, body and haze with glass boost;
        /// Reflection adds weaker core and body with more haze; FloorWash adds haze only.
        /// </summary>
        private enum BeamStampMode
        {
            Main,
            Reflection,
            FloorWash
        }
    }
}
