/*
 * Turns arrow settings into closed outline polygons for straight, curved, zigzag, elbow, stadium
 * and ring arrows, and draws them as gradient-filled previews. Most shapes start as a centre-line
 * spine. The spine has its corners rounded, is densified and trimmed at both ends, and is offset
 * sideways by half the width. The head and tail shapes are then spliced on to close the loop. Ring
 * styles lay out one such arrow per division around a circle, or ask RingArrowService for chevron
 * ring pieces. Every public entry point clones and normalizes the options first, so the caller's
 * object is never changed, except by ApplyPreviewHandleDrag, which edits it on purpose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EVNERIA.Services
{
    /// <summary>智能箭头：由骨架生成带头/尾的闭合轮廓多边形。</summary>
    internal static class SchematicSmartArrowGeometry
    {
        /// <summary>
        /// Returns a list that can hold several polygons: stadium and ring cycles make one polygon
        /// per piece, and other kinds make at most one. A polygon with fewer than 3 points is left
        /// out, so the list may be empty. Lengths come from the cm options through CmToPxLike and
        /// are centred on (cx, cy).
        /// </summary>
        public static List<List<PointF>> BuildPolygons(SchematicSmartArrowOptions opt, float cx, float cy, IReadOnlyList<PointF> selectionSpine)
        {
            // Works on a normalized clone so the caller's options stay untouched whatever this
            // method adjusts.
            opt = (opt ?? new SchematicSmartArrowOptions()).Clone();
            opt.Normalize();
            var list = new List<List<PointF>>();

            if (opt.PathKind == SmartArrowPathKind.StadiumCycle)
            {
                // The stadium cycle uses LengthCm as the overall width and BendCm as the overall
                // height. The band thickness is a percentage of the smaller side.
                float safeW = CmToPxLike(opt.LengthCm);
                float safeH = CmToPxLike(opt.BendCm);
                float th = Math.Min(safeW, safeH) * (opt.ThicknessPct / 100f);
                // Both halves get a notched tail, whatever the tail setting. The half built with
                // viaRight = true and the one built with false together trace the whole stadium
                // loop.
                var lowerBand = opt.Clone();
                lowerBand.TailKind = SmartArrowTailKind.Notch;
                var upperBand = lowerBand.Clone();
                var pUp = BuildFromSpine(BuildStadiumHalfSpine(cx, cy, safeW, safeH, th, true), th, lowerBand);
                var pLow = BuildFromSpine(BuildStadiumHalfSpine(cx, cy, safeW, safeH, th, false), th, upperBand);
                if (pUp.Count >= 3) list.Add(pUp);
                if (pLow.Count >= 3) list.Add(pLow);
                return list;
            }

            if (opt.PathKind == SmartArrowPathKind.RingCycle)
                return BuildRingCyclePolygons(opt, cx, cy);

            // For FromSelection this is a copy of the selected path. It is null when that path has
            // fewer than 2 points, and the method then returns an empty list.
            var spine = BuildSpine(opt, cx, cy, selectionSpine);
            if (spine == null || spine.Count < 2)
                return list;

            // Width is a percentage of the spine's short dimension from EstimateShortDim, with a
            // floor of 2.5. For example, a short dimension of 60 at 12% gives 7.2.
            float thickness = EstimateShortDim(spine, opt) * (opt.ThicknessPct / 100f);
            thickness = Math.Max(2.5f, thickness);
            // Reversing before the outline is built swaps which end gets the head and which gets
            // the tail.
            if (opt.ReverseDirection) spine.Reverse();
            var poly = BuildFromSpine(spine, thickness, opt);
            if (poly.Count >= 3) list.Add(poly);
            return list;
        }

        /// <summary>闭合轮廓的拐角圆角半径（pt）。</summary>
        private static float FilletOf(SchematicSmartArrowOptions opt, float thickness)
        {
            // A fillet of 0 is passed on as a real radius. This turns off BuildFromSpine's default
            // radius of 0.55 × thickness, which it uses only when the value is negative.
            if (!opt.SmoothCorners) return 0f;
            return thickness * (opt.CornerFilletPct / 100f);
        }

        /// <summary>
        /// Draws a scaled-down picture of the arrow into box. It returns early when the box is
        /// under 8 px on either side.
        /// </summary>
        public static void DrawPreview(Graphics g, RectangleF box, SchematicSmartArrowOptions opt, Color baseColor, IReadOnlyList<PointF> selectionSpine = null)
        {
            if (g == null || box.Width < 8f || box.Height < 8f) return;
            opt = (opt ?? new SchematicSmartArrowOptions()).Clone();
            opt.Normalize();

            // With no usable selection there is nothing to build, so a hint text is drawn in place
            // of the arrow.
            if (opt.PathKind == SmartArrowPathKind.FromSelection
                && (selectionSpine == null || selectionSpine.Count < 2))
            {
                using (var hint = new Font("Segoe UI", 9f))
                using (var hintBr = new SolidBrush(Color.FromArgb(120, 120, 130)))
                    g.DrawString("请先选中线 / 连接线 / 填充条带", hint, hintBr, box.X + 8f, box.Y + box.Height * 0.45f);
                return;
            }

            // The shape is built around a fixed centre of (360, 270). FitPolysToBox then scales
            // and moves it to fit, so only its proportions carry into the preview.
            float prevW = 360f;
            float prevH = 270f;
            var polys = BuildPolygons(opt, prevW, prevH, selectionSpine);
            if (polys == null || polys.Count == 0) return;
            FitPolysToBox(polys, box, 10f);

            // Each polygon is shaded from a 30% darker colour through a 40% lighter one to a 68%
            // lighter one.
            var darker = Darken(baseColor, 0.30f);
            var lighter = Lighten(baseColor, 0.40f);
            var mid = Lighten(baseColor, 0.68f);
            for (int i = 0; i < polys.Count; i++)
            {
                float ang;
                // When the gradient is not along the path, the angles are spread evenly round the
                // circle starting at 90°. For example, three ring pieces get 90°, 210° and 330°.
                if (opt.GradientKind == SmartArrowGradientKind.AlongPath)
                    ang = EstimatePolyFlowAngleDeg(polys[i]);
                else
                    ang = 90f + i * (360f / Math.Max(1, polys.Count));
                DrawFilled(g, polys[i], darker, lighter, mid, ang);
            }
        }

        /// <summary>
        /// Gives the chord angle from the first spine point to the last one, in degrees from atan2,
        /// with y taken as stored. For no spine, or for ends less than 1e-4 apart, it falls back to
        /// 90°.
        /// </summary>
        public static float ComputePathAngleDeg(IReadOnlyList<PointF> spine)
        {
            if (spine == null || spine.Count < 2) return 90f;
            var a = spine[0];
            var b = spine[spine.Count - 1];
            float dx = b.X - a.X, dy = b.Y - a.Y;
            if (Math.Abs(dx) < 1e-4f && Math.Abs(dy) < 1e-4f) return 90f;
            return (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
        }

        /// <summary>预览中可拖动手柄的布局。</summary>
        public static List<PreviewHandle> LayoutPreviewHandles(RectangleF box, SchematicSmartArrowOptions opt)
        {
            opt = (opt ?? new SchematicSmartArrowOptions()).Clone();
            opt.Normalize();
            var list = new List<PreviewHandle>();
            // Handles are placed by box-relative rules, not from the built geometry. FromSelection
            // gets none, because its shape comes from the selection.
            float cx = box.X + box.Width * 0.5f;
            float cy = box.Y + box.Height * 0.5f;
            var k = opt.PathKind;
            if (k == SmartArrowPathKind.FromSelection) return list;

            list.Add(new PreviewHandle { Kind = PreviewHandleKind.Length, Position = new PointF(box.Right - 10f, cy), Tip = "拖：跨度/直径" });
            if (k != SmartArrowPathKind.Straight && k != SmartArrowPathKind.RingArc && k != SmartArrowPathKind.RingCycle)
            {
                // The bend handle rises as BendCm grows and is clamped at 12 cm. For example,
                // BendCm = 6 gives a fraction of 0.5, so by = box.Y + 12 + 0.5 × 0.35 ×
                // box.Height.
                float by = box.Y + 12f + (1f - Math.Min(1f, opt.BendCm / 12f)) * (box.Height * 0.35f);
                list.Add(new PreviewHandle { Kind = PreviewHandleKind.Bend, Position = new PointF(cx, by), Tip = "拖：弯曲" });
            }
            // Although named ty, this is an x position. ThicknessPct 6 maps to box.X + 14 and
            // ThicknessPct 36 maps to a quarter of the width further right, the same span that
            // ApplyPreviewHandleDrag reads back.
            float ty = box.X + 14f + ((opt.ThicknessPct - 6f) / 30f) * (box.Width * 0.25f);
            list.Add(new PreviewHandle { Kind = PreviewHandleKind.Thickness, Position = new PointF(ty, box.Bottom - 14f), Tip = "拖：粗细" });
            if (k == SmartArrowPathKind.Arc || k == SmartArrowPathKind.RingArc || k == SmartArrowPathKind.RingCycle)
            {
                // An Arc handle shows SweepDeg out of 270. Ring kinds show RotationDeg shifted by
                // 180 out of 360, so a rotation of 0 sits in the middle of the track.
                float v = (k == SmartArrowPathKind.Arc) ? opt.SweepDeg : (opt.RotationDeg + 180f);
                float t = Math.Max(0f, Math.Min(1f, v / (k == SmartArrowPathKind.Arc ? 270f : 360f)));
                list.Add(new PreviewHandle { Kind = PreviewHandleKind.SweepOrRotation, Position = new PointF(box.X + 18f + t * (box.Width - 36f), box.Y + 16f), Tip = k == SmartArrowPathKind.Arc ? "拖：扫角" : "拖：旋转" });
            }
            return list;
        }

        /// <summary>
        /// Writes a dragged handle position back into opt, changing the caller's object. u and v
        /// are the pointer's position inside the box, clamped to 0–1.
        /// </summary>
        public static void ApplyPreviewHandleDrag(SchematicSmartArrowOptions opt, PreviewHandleKind kind, PointF pos, RectangleF box)
        {
            if (opt == null || box.Width < 8f || box.Height < 8f) return;
            float u = Math.Max(0f, Math.Min(1f, (pos.X - box.X) / box.Width));
            float v = Math.Max(0f, Math.Min(1f, (pos.Y - box.Y) / box.Height));
            switch (kind)
            {
                // Maps left to right onto 1.5–19.5 cm.
                case PreviewHandleKind.Length: opt.LengthCm = 1.5f + u * 18f; break;
                // Maps the top of the box to 10.4 cm and the bottom to 0.4 cm.
                case PreviewHandleKind.Bend: opt.BendCm = 0.4f + (1f - v) * 10f; break;
                // Uses the same 14-pixel offset and quarter-width track as the layout, mapped onto
                // 6–36%.
                case PreviewHandleKind.Thickness: opt.ThicknessPct = 6f + Math.Max(0f, Math.Min(1f, (pos.X - box.X - 14f) / (box.Width * 0.25f))) * 30f; break;
                // Arc sweeps map onto 30–270°. Every other kind maps onto a rotation of −180 to
                // 180°.
                case PreviewHandleKind.SweepOrRotation:
                    if (opt.PathKind == SmartArrowPathKind.Arc)
                        opt.SweepDeg = 30f + u * 240f;
                    else
                        opt.RotationDeg = -180f + u * 360f;
                    break;
            }
            // Normalize runs last, so whatever rules it applies also cover the values just
            // written.
            opt.Normalize();
        }

        /// <summary>
        /// One draggable preview handle: which setting it drives, where it is drawn, and its
        /// tooltip text.
        /// </summary>
        public sealed class PreviewHandle
        {
            public PreviewHandleKind Kind { get; set; }
            public PointF Position { get; set; }
            public string Tip { get; set; }
        }

        public enum PreviewHandleKind { Length, Bend, Thickness, SweepOrRotation }

        /// <summary>
        /// Builds the shape straight from box proportions and ignores the cm sizes. Width is 82% of
        /// the box width and height is 55% of the box height. Only the ring cycle is refitted to
        /// the box afterwards.
        /// </summary>
        public static List<List<PointF>> BuildPolygonsInBox(SchematicSmartArrowOptions opt, RectangleF box)
        {
            opt = (opt ?? new SchematicSmartArrowOptions()).Clone();
            opt.Normalize();
            float cx = box.X + box.Width * 0.5f;
            float cy = box.Y + box.Height * 0.5f;
            float w = box.Width * 0.82f;
            float h = box.Height * 0.55f;
            float th = Math.Min(w, h) * (opt.ThicknessPct / 100f);
            th = Math.Max(2.5f, th);
            var polys = new List<List<PointF>>();

            if (opt.PathKind == SmartArrowPathKind.StadiumCycle ||
                opt.PathKind == SmartArrowPathKind.StadiumHalf ||
                opt.PathKind == SmartArrowPathKind.RingCycle)
            {
                if (opt.PathKind == SmartArrowPathKind.RingCycle)
                {
                    var o2 = opt.Clone();
                    // Dividing by 28.35, about the number of points in a centimetre, turns 90% of
                    // the box's short side back into cm. BuildRingCyclePolygons can then convert
                    // it again, with a floor of 2 cm.
                    o2.LengthCm = Math.Max(2f, Math.Min(box.Width, box.Height) * 0.9f / 28.35f);
                    var r0 = BuildRingCyclePolygons(o2, cx, cy);
                    FitPolysToBox(r0, box, 8f);
                    return r0;
                }
                if (opt.PathKind == SmartArrowPathKind.StadiumCycle)
                {
                    var o2 = opt.Clone();
                    o2.TailKind = SmartArrowTailKind.Notch;
                    // Unlike BuildPolygons, both halves share one notched-tail clone here.
                    Add(polys, BuildFromSpine(BuildStadiumHalfSpine(cx, cy, w, h, th, true), th, o2));
                    Add(polys, BuildFromSpine(BuildStadiumHalfSpine(cx, cy, w, h, th, false), th, o2));
                }
                else
                    Add(polys, BuildFromSpine(BuildStadiumHalfSpine(cx, cy, w, h, th, opt.StadiumViaRight), th, opt));
                return polys;
            }

            // The box width and height stand in for the length and bend of the chosen path kind.
            var spine = BuildSpinePixels(opt, cx, cy, w, h);
            if (opt.ReverseDirection && spine != null) spine.Reverse();
            Add(polys, BuildFromSpine(spine, th, opt));
            return polys;
        }

        /// <summary>
        /// Builds one outline using the head, tail, taper and fillet settings from opt. The fillet
        /// radius comes from the reference thickness, which is the absolute widths when
        /// UseAbsoluteWidth is on.
        /// </summary>
        public static List<PointF> BuildFromSpine(List<PointF> spine, float thickness, SchematicSmartArrowOptions opt)
        {
            opt = (opt ?? new SchematicSmartArrowOptions()).Clone();
            opt.Normalize();
            float rt = ResolveRefThickness(opt, thickness);
            return BuildFromSpine(spine, thickness, opt.Taper, opt.HeadKind, opt.HeadScale,
                opt.TailKind, opt.TailScale, opt.DoubleHeaded, FilletOf(opt, rt), opt);
        }

        /// <summary>
        /// Builds a closed outline in this order: the left offset from start to end, the head, the
        /// right offset from end back to start, then the tail or a second head. Each step of the
        /// spine preparation works on the list returned by the step before. It returns an empty
        /// list for a missing or one-point spine, or for a reference width under 1.5.
        /// </summary>
        public static List<PointF> BuildFromSpine(List<PointF> spine, float thickness, float taper, SmartArrowHeadKind head, float headScale,
            SmartArrowTailKind tail, float tailScale, bool doubleHeaded = false, float cornerFilletPt = -1f, SchematicSmartArrowOptions widthOpt = null)
        {
            var outline = new List<PointF>();
            bool useAbs = widthOpt != null && widthOpt.UseAbsoluteWidth;
            // In absolute-width mode, the widest of the start width and the widened end width sets
            // the scale for fillets and the spine's length checks. The thickness argument is then
            // ignored.
            float refThick = useAbs ? Math.Max(2.5f, Math.Max(widthOpt.StartWidthPt, widthOpt.EndWidthPt + widthOpt.ArrowWidenPt)) : thickness;
            if (spine == null || spine.Count < 2 || refThick < 1.5f) return outline;
            // Taper is the ratio of end width to start width. Clamping it to 0.4–2.2 keeps the
            // shaft from shrinking to nothing or ballooning.
            taper = Math.Max(0.4f, Math.Min(2.2f, taper));

            // 拐角圆角（先平滑骨架拐角，再算轮廓）
            float fil = cornerFilletPt < 0f ? refThick * 0.55f : cornerFilletPt;
            // Corners are rounded before densifying, so the fillet arcs are also split into short
            // pieces.
            if (fil > 0.5f) spine = SmoothSpineCorners(spine, fil, 28f);

            // 密化骨架
            float step = useAbs ? Math.Max(1.2f, 36f / Math.Max(4, widthOpt.PathFineness)) : Math.Max(4f, thickness * 0.35f);
            // Short, even steps give smooth side offsets on curves. In absolute mode the step is
            // 36 / PathFineness, with at least 1.2; fineness 12 gives 3. Otherwise the step is 35%
            // of the thickness, with at least 4; thickness 20 gives 7.
            spine = Densify(spine, step);
            if (spine.Count < 2) return outline;

            // A double-headed arrow replaces its tail with a second head, so the tail is treated
            // as flat for trimming.
            SmartArrowTailKind tk = doubleHeaded ? SmartArrowTailKind.Flat : tail;
            bool plainTail = tk == SmartArrowTailKind.None || tk == SmartArrowTailKind.Flat;

            float headW, hRef, tRef;
            if (useAbs)
            {
                headW = Math.Max(1f, widthOpt.EndWidthPt + widthOpt.ArrowWidenPt);
                // hRef and tRef set how much spine each end loses to make room for its cap. A
                // plain end loses only 12–15% of the width; a shaped end loses up to a full width.
                hRef = headW * Math.Max(0.5f, headScale) * (head == SmartArrowHeadKind.None ? 0.15f : 0.85f);
                tRef = Math.Max(widthOpt.StartWidthPt, 1f) * Math.Max(0.5f, tailScale) * (plainTail ? 0.12f : 0.7f);
            }
            else
            {
                headW = thickness;
                hRef = thickness * Math.Max(0.5f, headScale) * (head == SmartArrowHeadKind.None ? 0.15f : 1.0f);
                tRef = thickness * Math.Max(0.5f, tailScale) * (plainTail ? 0.12f : 1.0f);
            }
            // Removes 85% of each reference length from the spine. The head, whose length is width
            // × scale, is then drawn from the new end. For example, at thickness 20 and scale 1,
            // the trim is 17 and the head is 20 long, so its tip lands about 3 beyond the original
            // end.
            TrimEnds(spine, hRef * 0.85f, tRef * 0.85f, out var startPt, out var endPt, out var startTan, out var endTan);
            if (spine.Count < 2) return outline;

            var left = new List<PointF>();
            var right = new List<PointF>();
            for (int i = 0; i < spine.Count; i++)
            {
                float u = spine.Count == 1 ? 0f : (float)i / (spine.Count - 1);
                float w;
                if (useAbs)
                {
                    float widthPt = widthOpt.StartWidthPt + (widthOpt.EndWidthPt - widthOpt.StartWidthPt) * u;
                    w = Math.Max(0f, widthPt) * 0.5f;
                }
                else
                {
                    // Width changes linearly along the spine. For example, thickness 20 with taper
                    // 0.5 gives a half-width of 10 at the start and 5 at the end.
                    w = thickness * (1f + (taper - 1f) * u) * 0.5f;
                    // Flare 尾：起点附近逐渐加宽
                    if (tk == SmartArrowTailKind.Flare && u < 0.18f)
                    {
                        // At u = 0 the width is 1.55 times larger. The boost fades linearly to
                        // none at 18% of the way along.
                        float boost = 1f + (1f - u / 0.18f) * 0.55f;
                        w *= boost;
                    }
                }
                var tan = TangentAt(spine, i);
                // Rotating the unit tangent by 90° gives the side direction. Left and right are
                // offset by the same half-width, so the spine stays centred.
                var nrm = new PointF(-tan.Y, tan.X);
                left.Add(new PointF(spine[i].X + nrm.X * w, spine[i].Y + nrm.Y * w));
                right.Add(new PointF(spine[i].X - nrm.X * w, spine[i].Y - nrm.Y * w));
            }
            outline.AddRange(left);
            // The head joins the last left point to the last right point. The right side is then
            // walked backwards, so the outline goes round without crossing itself.
            AppendHead(outline, endPt, endTan, left[left.Count - 1], right[right.Count - 1], headW, head, headScale);
            for (int i = right.Count - 1; i >= 0; i--)
                outline.Add(right[i]);
            if (doubleHeaded && head != SmartArrowHeadKind.None)
            {
                // The second head points back along the reversed start tangent. It gets right[0]
                // and left[0] so its points keep the outline's winding.
                var bTan = new PointF(-startTan.X, -startTan.Y);
                AppendHead(outline, startPt, bTan, right[0], left[0], headW, head, headScale);
            }
            else
            {
                float tailW = useAbs ? Math.Max(1f, widthOpt.StartWidthPt) : thickness;
                AppendTail(outline, startPt, startTan, right[0], left[0], tailW, tk, tailScale);
            }
            return outline;
        }

        /// <summary>
        /// Uses the same rule for the reference width as the inline one in the main BuildFromSpine.
        /// It lets the wrapper size the fillet before that method runs.
        /// </summary>
        private static float ResolveRefThickness(SchematicSmartArrowOptions opt, float thickness)
        {
            if (opt != null && opt.UseAbsoluteWidth)
                return Math.Max(2.5f, Math.Max(opt.StartWidthPt, opt.EndWidthPt + opt.ArrowWidenPt));
            return thickness;
        }

        /// <summary>
        /// For FromSelection, returns the selection copied into a new list, so later reversing or
        /// trimming leaves the caller's points alone. Otherwise it converts length and bend from cm
        /// and builds a synthetic spine.
        /// </summary>
        public static List<PointF> BuildSpine(SchematicSmartArrowOptions opt, float cx, float cy, IReadOnlyList<PointF> selectionSpine)
        {
            if (opt.PathKind == SmartArrowPathKind.FromSelection)
            {
                if (selectionSpine == null || selectionSpine.Count < 2) return null;
                return new List<PointF>(selectionSpine);
            }
            float len = CmToPxLike(opt.LengthCm);
            float bend = CmToPxLike(opt.BendCm);
            return BuildSpinePixels(opt, cx, cy, len, bend);
        }

        private static List<PointF> BuildSpinePixels(SchematicSmartArrowOptions opt, float cx, float cy, float len, float bend)
        {
            // len and bend mean different things for each kind: chord and height, amplitude, riser
            // height, or overall width and height. A kind not listed here falls back to an arc.
            switch (opt.PathKind)
            {
                case SmartArrowPathKind.Straight:
                    return new List<PointF>
                    {
                        new PointF(cx - len * 0.5f, cy),
                        new PointF(cx + len * 0.5f, cy)
                    };
                case SmartArrowPathKind.Arc:
                    return BuildArcSpine(cx, cy, len, bend, opt.SweepDeg);
                case SmartArrowPathKind.SCurve:
                    return BuildSCurveSpine(cx, cy, len, bend);
                case SmartArrowPathKind.Elbow:
                    return BuildElbowSpine(cx, cy, len, bend);
                case SmartArrowPathKind.StadiumHalf:
                    {
                        float th = Math.Min(len, bend) * (opt.ThicknessPct / 100f);
                        return BuildStadiumHalfSpine(cx, cy, len, bend, th, opt.StadiumViaRight);
                    }
                case SmartArrowPathKind.Polyline:
                    return BuildPolylineSpine(cx, cy, len, bend, opt.PathSegments);
                case SmartArrowPathKind.CubicBezier:
                    return BuildCubicBezierSpine(cx, cy, len, bend, opt.ControlBias);
                case SmartArrowPathKind.RingArc:
                    return BuildRingArcSpine(cx, cy, len, opt.SweepDeg, opt.RotationDeg);
                default:
                    return BuildArcSpine(cx, cy, len, bend, opt.SweepDeg);
            }
        }

        /// <summary>
        /// Makes a zigzag with 2–12 equal horizontal steps. Even-numbered points sit bend/2 above
        /// cy and odd-numbered points sit bend/2 below. For example, len 100 with 4 segments puts
        /// points 25 apart, going up, down, up, down, up.
        /// </summary>
        private static List<PointF> BuildPolylineSpine(float cx, float cy, float len, float bend, int segments)
        {
            segments = Math.Max(2, Math.Min(12, segments));
            var pts = new List<PointF>(segments + 1);
            float x0 = cx - len * 0.5f;
            float step = len / segments;
            for (int i = 0; i <= segments; i++)
            {
                float dir = (i % 2 == 0) ? -1f : 1f;
                pts.Add(new PointF(x0 + step * i, cy + dir * bend * 0.5f));
            }
            return pts;
        }

        /// <summary>
        /// Bias is clamped to −1..1. Positive bias gives the first control point the full amplitude
        /// upwards and the second only 35% downwards; negative bias does the reverse. A larger bias
        /// also raises the amplitude by up to 35%.
        /// </summary>
        private static List<PointF> BuildCubicBezierSpine(float cx, float cy, float len, float bend, float bias)
        {
            bias = Math.Max(-1f, Math.Min(1f, bias));
            var p0 = new PointF(cx - len * 0.5f, cy);
            var p3 = new PointF(cx + len * 0.5f, cy);
            float amp = bend * (0.85f + Math.Abs(bias) * 0.35f);
            var p1 = new PointF(cx - len * 0.28f, cy - amp * (bias >= 0 ? 1f : 0.35f));
            var p2 = new PointF(cx + len * 0.28f, cy + amp * (bias >= 0 ? 0.35f : 1f));
            // For positive bias, both control points slide towards the centre by up to 12% of len;
            // for negative bias, they slide apart. Values within ±0.05 are treated as no shift.
            if (Math.Abs(bias) > 0.05f)
            {
                p1.X += len * bias * 0.12f;
                p2.X -= len * bias * 0.12f;
            }
            return SampleCubicBezier(p0, p1, p2, p3, 40);
        }

        /// <summary>扇形圆弧骨架（0°=正上方，顺时针，与扇形图一致）。</summary>
        private static List<PointF> BuildRingArcSpine(float cx, float cy, float len, float sweepDeg, float rotationDeg)
        {
            // len is taken as a diameter. A radius under 8 is raised to 8, and the sweep is
            // clamped to 30–270°.
            float r = Math.Max(len * 0.5f, 8f);
            sweepDeg = Math.Max(30f, Math.Min(270f, sweepDeg));
            // Uses about one sample per 3°, and at least 18 steps. For example, 120° gives 40
            // steps and 41 points, centred on rotationDeg.
            int steps = Math.Max(18, (int)(sweepDeg / 3f));
            float startA = rotationDeg - sweepDeg * 0.5f;
            var pts = new List<PointF>(steps + 1);
            for (int i = 0; i <= steps; i++)
            {
                float a = startA + sweepDeg * i / steps;
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, r, a, out float x, out float y);
                pts.Add(new PointF(x, y));
            }
            return pts;
        }

        private static List<PointF> BuildArcSpine(float cx, float cy, float chord, float height, float sweepDeg)
        {
            // sweepDeg here only sets the sample count; the arc's shape comes from chord and
            // height alone. The control point sits at least 15% of the chord high.
            int steps = Math.Max(18, (int)(sweepDeg / 3f));
            var p0 = new PointF(cx - chord * 0.5f, cy);
            var p1 = new PointF(cx, cy - Math.Max(height, chord * 0.15f));
            var p2 = new PointF(cx + chord * 0.5f, cy);
            // A quadratic Bezier's middle point is (p0 + 2·p1 + p2)/4. So the visible peak rises
            // only half the control height: height 40 gives a crest 20 above cy.
            return SampleQuadBezier(p0, p1, p2, steps);
        }

        private static List<PointF> BuildSCurveSpine(float cx, float cy, float len, float amp)
        {
            // The control points are on opposite sides of the axis, so the curve crosses cy near
            // the middle. Sampling uses 36 steps, which gives 37 points.
            var p0 = new PointF(cx - len * 0.5f, cy);
            var p1 = new PointF(cx - len * 0.18f, cy - amp);
            var p2 = new PointF(cx + len * 0.18f, cy + amp);
            var p3 = new PointF(cx + len * 0.5f, cy);
            return SampleCubicBezier(p0, p1, p2, p3, 36);
        }

        private static List<PointF> BuildElbowSpine(float cx, float cy, float len, float bend)
        {
            // Rises vertically at the left end, then runs right, making one 90° corner.
            // BuildFromSpine rounds that corner whenever its fillet is above 0.5, since 90° is
            // more than the 28° limit.
            return new List<PointF>
            {
                new PointF(cx - len * 0.5f, cy + bend * 0.5f),
                new PointF(cx - len * 0.5f, cy - bend * 0.5f),
                new PointF(cx + len * 0.5f, cy - bend * 0.5f)
            };
        }

        private static List<PointF> BuildStadiumHalfSpine(float cx, float cy, float ow, float oh, float thickness, bool viaRight)
        {
            // The spine runs along the middle of the band. Shrinking the outline by one thickness
            // means the band's outer edge fits the ow × oh size. Each inner side is at least 4.
            float innerW = Math.Max(4f, ow - thickness);
            float innerH = Math.Max(4f, oh - thickness);
            var ring = SchematicLoopArrowGeometry.SampleStadiumClosed(cx, cy, innerW, innerH, 80);
            if (ring.Count < 8) return new List<PointF>();
            // Picks the ring points nearest the middles of its two horizontal sides. viaRight only
            // chooses which of them is the start, so true and false give the two opposite halves.
            int iBot = FindNearest(ring, cx, cy - innerH * 0.5f);
            int iTop = FindNearest(ring, cx, cy + innerH * 0.5f);
            return viaRight ? ExtractForward(ring, iBot, iTop) : ExtractForward(ring, iTop, iBot);
        }

        /// <summary>
        /// Builds one arrow per ring division, each with its own head and tail, centred on (cx,
        /// cy). When ClassicRingStyle is set it builds chevron ring pieces instead.
        /// </summary>
        public static List<List<PointF>> BuildRingCyclePolygons(SchematicSmartArrowOptions opt, float cx, float cy)
        {
            opt = (opt ?? new SchematicSmartArrowOptions()).Clone();
            opt.Normalize();
            if (opt.ClassicRingStyle)
                return BuildClassicRingCycle(opt, cx, cy);

            var list = new List<List<PointF>>();
            float diameter = CmToPxLike(opt.LengthCm);
            // The outer radius is at least 12. If the centre hole leaves a band 3 or less wide,
            // the inner radius is reset to 45% of the outer radius.
            float rOut = Math.Max(12f, diameter * 0.5f);
            float rIn = rOut * (opt.CenterHolePct / 100f);
            if (rOut <= rIn + 3f)
                rIn = rOut * 0.45f;
            float rMid = (rIn + rOut) * 0.5f;
            // The arrow width fits within 92% of the band, and is also capped by the thickness
            // percentage of the diameter.
            float th = Math.Min(Math.Max(3f, rOut - rIn) * 0.92f, diameter * (opt.ThicknessPct / 100f));
            th = Math.Max(2.5f, th);

            float fillet = FilletOf(opt, th);
            int div = opt.RingDivisions;
            float segDeg360 = 360f / div;
            // The gap width in points is turned into degrees at the middle radius, then capped at
            // 55% of a division. For example, 4 divisions at rMid 50 with a 10 pt gap give 11.46°,
            // so each arc spans 78.54° and is about 68.5 long.
            float gapDeg = (float)(opt.GapWidthPt / Math.Max(1.0, rMid) * 180.0 / Math.PI);
            gapDeg = Math.Min(Math.Max(0f, gapDeg), segDeg360 * 0.55f);
            float segDeg = Math.Max(25f, segDeg360 - gapDeg);
            float sweepRad = (float)(segDeg * Math.PI / 180.0);
            float arcLen = rMid * sweepRad;
            float headScale = opt.HeadScale;
            float tailScale = opt.TailScale;
            // 小扇形上限制头/尾尺寸，避免头/尾吃掉整段弧线
            if (th * headScale > arcLen * 0.22f && th > 1f)
                headScale = Math.Max(0.55f, (arcLen * 0.22f) / th);
            if (th * tailScale > arcLen * 0.22f && th > 1f)
                tailScale = Math.Max(0.55f, (arcLen * 0.22f) / th);

            for (int i = 0; i < div; i++)
            {
                float startDeg = opt.RotationDeg + i * segDeg360;
                // Centring each arc at half a division splits the gap evenly between neighbours.
                // Passing twice rMid makes the arc radius rMid. BuildRingArcSpine also clamps the
                // sweep to 30–270°.
                var rd = BuildRingArcSpine(cx, cy, rMid * 2f, segDeg, startDeg + segDeg360 * 0.5f);
                if (rd == null || rd.Count < 2) continue;
                var poly = BuildFromSpine(rd, th, opt.Taper, opt.HeadKind, headScale,
                    opt.TailKind, tailScale, opt.DoubleHeaded, fillet, opt);
                if (poly.Count >= 3) list.Add(poly);
            }
            return list;
        }

        /// <summary>经典环形扇环箭头（每格一个闭合 chevron 扇环）。</summary>
        private static List<List<PointF>> BuildClassicRingCycle(SchematicSmartArrowOptions opt, float cx, float cy)
        {
            var list = new List<List<PointF>>();
            float diameter = CmToPxLike(opt.LengthCm);
            float rOut = Math.Max(12f, diameter * 0.5f);
            float rIn = rOut * (opt.CenterHolePct / 100f);
            // Here the inner radius falls back to 40% of the outer radius when the band is 2 or
            // less wide.
            if (rOut <= rIn + 2f)
                rIn = rOut * 0.40f;
            float rMid = (rIn + rOut) * 0.5f;

            float segDeg = 360f / opt.RingDivisions;
            float gapDeg = (float)(opt.GapWidthPt / Math.Max(1.0, rMid) * 180.0 / Math.PI);
            // Each side of a division loses half the gap, and the gap is capped at 70% of the
            // division.
            gapDeg = Math.Min(Math.Max(0f, gapDeg), segDeg * 0.7f);
            float margin = gapDeg * 0.5f;
            float halfWidth = Math.Max(2f, rOut - rIn);
            float cornerR = Math.Max(0f, opt.RingCornerRadiusPt);
            if (cornerR > 0.5f)
            {
                // With rounded corners, the margin shrinks by part of an angle worked out from the
                // band width at the middle radius. The rounded piece then spans further into the
                // gap. The factor k (0.55–1) grows with the corner radius.
                float tipAngleDeg = (float)(halfWidth * 0.5 / Math.Max(8.0, rMid) * 180.0 / Math.PI);
                tipAngleDeg = Math.Max(1f, Math.Min(tipAngleDeg * 1.08f, segDeg * 0.32f));
                float k = Math.Max(0.55f, Math.Min(1f, cornerR / Math.Max(8f, halfWidth * 0.22f)));
                margin -= tipAngleDeg * k * 0.5f;
            }
            // Since 0.575 is greater than 0.55, angleStep always equals 0.575 × gapDeg for a gap
            // of zero or more.
            float angleStep = Math.Max(gapDeg * 0.55f, gapDeg * 0.5f * 1.15f);

            for (int i = 0; i < opt.RingDivisions; i++)
            {
                float a1 = opt.RotationDeg + i * segDeg;
                float a2 = opt.RotationDeg + (i + 1) * segDeg;
                float start = a1 + margin;
                float end = a2 - margin;
                // Divisions too narrow for the chevron's steps are skipped instead of making a
                // broken shape.
                if (end - start < Math.Max(2.5f, angleStep * 2.5f + 1f)) continue;
                var chev = RingArrowService.BuildChevronAnnulusPoints(cx, cy, rIn, rOut, rMid, start, end, angleStep, cornerR);
                if (chev == null || chev.Count < 3) continue;
                var poly = new List<PointF>(chev.Count);
                foreach (var (x, y) in chev) poly.Add(new PointF(x, y));
                list.Add(poly);
            }
            return list;
        }

        /// <summary>
        /// Replaces each sharp vertex with a quadratic curve. The curve enters and leaves the
        /// vertex along its two legs. The endpoints are kept as they are. When no smoothing
        /// applies, src itself is returned, not a copy.
        /// </summary>
        public static List<PointF> SmoothSpineCorners(List<PointF> src, float filletR, float sharpTurnDeg)
        {
            if (src == null || src.Count < 3 || filletR < 1f)
                return src ?? new List<PointF>();
            var outp = new List<PointF> { src[0] };
            for (int i = 1; i < src.Count - 1; i++)
            {
                var p0 = src[i - 1];
                var p1 = src[i];
                var p2 = src[i + 1];
                float l01 = Dist(p0, p1);
                float l12 = Dist(p1, p2);
                // Legs under 1.5 long give an unreliable direction, so their vertex is kept as it
                // is.
                if (l01 < 1.5f || l12 < 1.5f) { outp.Add(p1); continue; }
                var d0 = Unit(Sub(p1, p0));
                var d1 = Unit(Sub(p2, p1));
                float dot = Math.Max(-1f, Math.Min(1f, d0.X * d1.X + d0.Y * d1.Y));
                // The turn angle is the angle between the two leg directions: 0° for straight on
                // and 180° for a full reversal. Turns under sharpTurnDeg are left alone.
                float turn = (float)(Math.Acos(dot) * 180.0 / Math.PI);
                if (turn < sharpTurnDeg)
                {
                    outp.Add(p1);
                    continue;
                }
                // Limiting r to 42% of the shorter leg keeps the fillets on both ends of a shared
                // leg (84% together) from overlapping.
                float r = Math.Min(filletR, Math.Min(l01, l12) * 0.42f);
                var t0 = new PointF(p1.X - d0.X * r, p1.Y - d0.Y * r);
                var t1 = new PointF(p1.X + d1.X * r, p1.Y + d1.Y * r);
                // Uses one piece per 12° of turn, and at least 5. A 90° corner gives 7 pieces,
                // which is 8 points from t0 to t1.
                int seg = Math.Max(5, (int)(turn / 12f));
                for (int s = 0; s <= seg; s++)
                {
                    float u = s / (float)seg;
                    float w = 1f - u;
                    outp.Add(new PointF(
                        w * w * t0.X + 2f * w * u * p1.X + u * u * t1.X,
                        w * w * t0.Y + 2f * w * u * p1.Y + u * u * t1.Y));
                }
            }
            outp.Add(src[src.Count - 1]);
            return outp;
        }

        /// <summary>
        /// Adds the head points between the last left point and the last right point. The tip lies
        /// len along the end tangent, and len is at least 0.55 of the width.
        /// </summary>
        private static void AppendHead(List<PointF> list, PointF endPt, PointF endTan, PointF leftEnd, PointF rightEnd, float thickness, SmartArrowHeadKind kind, float scale)
        {
            float half = thickness * 0.5f;
            float len = thickness * Math.Max(0.55f, scale);
            var tip = new PointF(endPt.X + endTan.X * len, endPt.Y + endTan.Y * len);
            var nrm = new PointF(-endTan.Y, endTan.X);
            switch (kind)
            {
                case SmartArrowHeadKind.None:
                    // With no head, the shaft is simply closed off flat across its end.
                    list.Add(leftEnd);
                    list.Add(rightEnd);
                    return;
                case SmartArrowHeadKind.Chevron:
                    {
                        // The chevron's wings sit at 1.05 half-widths, a little behind the end. A
                        // notch point 28% of the length back gives the head a hollow rear edge.
                        float back = len * 0.28f;
                        var l = new PointF(endPt.X + nrm.X * half * 1.05f - endTan.X * back * 0.2f, endPt.Y + nrm.Y * half * 1.05f - endTan.Y * back * 0.2f);
                        var r = new PointF(endPt.X - nrm.X * half * 1.05f - endTan.X * back * 0.2f, endPt.Y - nrm.Y * half * 1.05f - endTan.Y * back * 0.2f);
                        var notch = new PointF(endPt.X - endTan.X * back, endPt.Y - endTan.Y * back);
                        list.Add(l);
                        list.Add(tip);
                        list.Add(r);
                        list.Add(notch);
                        return;
                    }
                case SmartArrowHeadKind.Barbed:
                    {
                        float back = len * 0.45f;
                        // The barbs reach 1.35 half-widths and sit 45% of the length behind the
                        // end, so they stick out past the shaft.
                        var l = new PointF(endPt.X + nrm.X * half * 1.35f - endTan.X * back, endPt.Y + nrm.Y * half * 1.35f - endTan.Y * back);
                        var r = new PointF(endPt.X - nrm.X * half * 1.35f - endTan.X * back, endPt.Y - nrm.Y * half * 1.35f - endTan.Y * back);
                        list.Add(l);
                        list.Add(tip);
                        list.Add(r);
                        return;
                    }
                case SmartArrowHeadKind.Diamond:
                    {
                        // The widest points sit halfway to the tip. The shaft's end corners form
                        // the rear of the diamond.
                        var mid = new PointF(endPt.X + endTan.X * len * 0.5f, endPt.Y + endTan.Y * len * 0.5f);
                        var l = new PointF(mid.X + nrm.X * half * 1.15f, mid.Y + nrm.Y * half * 1.15f);
                        var r = new PointF(mid.X - nrm.X * half * 1.15f, mid.Y - nrm.Y * half * 1.15f);
                        list.Add(l);
                        list.Add(tip);
                        list.Add(r);
                        return;
                    }
                default:
                    {
                        // The default head's base corners move 70% of the way from the tapered
                        // shaft edge to a full half-width at the end. This widens a thin end into
                        // a normal head base.
                        var l = Lerp(leftEnd, new PointF(endPt.X + nrm.X * half, endPt.Y + nrm.Y * half), 0.7f);
                        var r = Lerp(rightEnd, new PointF(endPt.X - nrm.X * half, endPt.Y - nrm.Y * half), 0.7f);
                        list.Add(l);
                        list.Add(tip);
                        list.Add(r);
                        return;
                    }
            }
        }

        /// <summary>
        /// Adds the tail points from the start of the right side to the start of the left side,
        /// which closes the outline. rightStart and leftStart come from the offset lists.
        /// </summary>
        private static void AppendTail(List<PointF> list, PointF startPt, PointF startTan, PointF rightStart, PointF leftStart, float thickness, SmartArrowTailKind kind, float scale)
        {
            float half = thickness * 0.5f;
            float len = thickness * Math.Max(0.55f, scale);
            var nrm = new PointF(-startTan.Y, startTan.X);
            switch (kind)
            {
                case SmartArrowTailKind.Notch:
                    {
                        // The notch cuts 62% of the length forward into the body. Its corners sit
                        // at 1.02 half-widths, slightly forward of the start.
                        float depth = len * 0.62f;
                        var inner = new PointF(startPt.X + startTan.X * depth, startPt.Y + startTan.Y * depth);
                        var r = new PointF(startPt.X - nrm.X * half * 1.02f + startTan.X * len * 0.06f, startPt.Y - nrm.Y * half * 1.02f + startTan.Y * len * 0.06f);
                        var l = new PointF(startPt.X + nrm.X * half * 1.02f + startTan.X * len * 0.06f, startPt.Y + nrm.Y * half * 1.02f + startTan.Y * len * 0.06f);
                        list.Add(r);
                        list.Add(inner);
                        list.Add(l);
                        return;
                    }
                case SmartArrowTailKind.Round:
                    {
                        int seg = 7;
                        for (int i = 0; i <= seg; i++)
                        {
                            // Goes from −90° to 90° in 7 steps: from the right side (−normal),
                            // through the point half a width behind the start, to the left side.
                            float a = -(float)Math.PI * 0.5f + (float)Math.PI * i / seg;
                            float x = startPt.X - startTan.X * half * (float)Math.Cos(a) + nrm.X * half * (float)Math.Sin(a);
                            float y = startPt.Y - startTan.Y * half * (float)Math.Cos(a) + nrm.Y * half * (float)Math.Sin(a);
                            list.Add(new PointF(x, y));
                        }
                        return;
                    }
                default:
                    // None, Flat and Flare all end in a straight join across the start.
                    list.Add(rightStart);
                    list.Add(leftStart);
                    return;
            }
        }

        /// <summary>
        /// Saves the ends and tangents before trimming, so the out values are set even if trimming
        /// fails. If at least 2 points remain, they are worked out again on the trimmed spine.
        /// </summary>
        private static void TrimEnds(List<PointF> spine, float trimHead, float trimTail, out PointF startPt, out PointF endPt, out PointF startTan, out PointF endTan)
        {
            startPt = spine[0];
            endPt = spine[spine.Count - 1];
            startTan = Unit(Sub(spine[Math.Min(1, spine.Count - 1)], spine[0]));
            endTan = Unit(Sub(spine[spine.Count - 1], spine[Math.Max(0, spine.Count - 2)]));
            TrimFront(spine, trimTail);
            TrimBack(spine, trimHead);
            if (spine.Count < 2) return;
            startPt = spine[0];
            endPt = spine[spine.Count - 1];
            startTan = Unit(Sub(spine[Math.Min(1, spine.Count - 1)], spine[0]));
            endTan = Unit(Sub(spine[spine.Count - 1], spine[Math.Max(0, spine.Count - 2)]));
        }

        /// <summary>
        /// Removes up to trim length from the start by path length, always keeping at least 2
        /// points. For example, a trim of 5 with legs of 3 and 4 removes the first point, then
        /// moves the new first point halfway along the 4-long leg.
        /// </summary>
        private static void TrimFront(List<PointF> spine, float trim)
        {
            float acc = 0f;
            while (spine.Count > 2 && acc < trim)
            {
                float seg = Dist(spine[0], spine[1]);
                // A zero-length leg is dropped without using up any of the trim.
                if (seg < 0.001f)
                {
                    spine.RemoveAt(0);
                }
                else if (acc + seg <= trim)
                {
                    acc += seg;
                    spine.RemoveAt(0);
                }
                else
                {
                    float t = (trim - acc) / seg;
                    spine[0] = Lerp(spine[0], spine[1], t);
                    return;
                }
            }
        }

        /// <summary>
        /// Mirrors TrimFront at the far end. Here t is measured from the second-to-last point, so a
        /// trim of 1 on a 4-long leg moves the end to t = 0.75.
        /// </summary>
        private static void TrimBack(List<PointF> spine, float trim)
        {
            float acc = 0f;
            while (spine.Count > 2 && acc < trim)
            {
                int n = spine.Count;
                float seg = Dist(spine[n - 2], spine[n - 1]);
                if (seg < 0.001f)
                {
                    spine.RemoveAt(n - 1);
                }
                else if (acc + seg <= trim)
                {
                    acc += seg;
                    spine.RemoveAt(spine.Count - 1);
                }
                else
                {
                    float t = 1f - (trim - acc) / seg;
                    spine[spine.Count - 1] = Lerp(spine[n - 2], spine[n - 1], t);
                    return;
                }
            }
        }

        /// <summary>
        /// Splits each leg into ceil(len / step) equal parts, keeping every original vertex. For
        /// example, a 10-long leg at step 4 becomes 3 parts. A step under 1.5 is raised to 1.5.
        /// </summary>
        private static List<PointF> Densify(List<PointF> src, float step)
        {
            var outList = new List<PointF>();
            if (src == null || src.Count == 0) return outList;
            outList.Add(src[0]);
            for (int i = 1; i < src.Count; i++)
            {
                var a = src[i - 1];
                var b = src[i];
                float len = Dist(a, b);
                int steps = Math.Max(1, (int)Math.Ceiling(len / Math.Max(1.5f, step)));
                for (int s = 1; s <= steps; s++)
                {
                    float t = (float)s / steps;
                    outList.Add(Lerp(a, b, t));
                }
            }
            return outList;
        }

        /// <summary>
        /// Makes steps + 1 points, including both ends, at evenly spaced parameter values.
        /// </summary>
        private static List<PointF> SampleQuadBezier(PointF p0, PointF p1, PointF p2, int steps)
        {
            var list = new List<PointF>(steps + 1);
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                float u = 1f - t;
                list.Add(new PointF(
                    u * u * p0.X + 2f * u * t * p1.X + t * t * p2.X,
                    u * u * p0.Y + 2f * u * t * p1.Y + t * t * p2.Y));
            }
            return list;
        }

        private static List<PointF> SampleCubicBezier(PointF p0, PointF p1, PointF p2, PointF p3, int steps)
        {
            var list = new List<PointF>(steps + 1);
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                float u = 1f - t;
                list.Add(new PointF(
                    u * u * u * p0.X + 3f * u * u * t * p1.X + 3f * u * t * t * p2.X + t * t * t * p3.X,
                    u * u * u * p0.Y + 3f * u * u * t * p1.Y + 3f * u * t * t * p2.Y + t * t * t * p3.Y));
            }
            return list;
        }

        /// <summary>
        /// Interior points use the direction from the previous point to the next, which smooths the
        /// side offsets at joins. The ends use their single leg.
        /// </summary>
        private static PointF TangentAt(List<PointF> pts, int i)
        {
            if (pts.Count < 2) return new PointF(1f, 0f);
            if (i <= 0) return Unit(Sub(pts[1], pts[0]));
            if (i >= pts.Count - 1) return Unit(Sub(pts[pts.Count - 1], pts[pts.Count - 2]));
            return Unit(Sub(pts[i + 1], pts[i - 1]));
        }

        /// <summary>
        /// Copies ring points in index order from start to end, wrapping past the last index. Both
        /// ends are included, and start == end gives one point. For example, with 80 points, from
        /// 70 to 10 gives 21 points. The k ≤ n bound ensures the loop stops.
        /// </summary>
        private static List<PointF> ExtractForward(List<PointF> ring, int start, int end)
        {
            int n = ring.Count;
            var list = new List<PointF>();
            start = ((start % n) + n) % n;
            end = ((end % n) + n) % n;
            int idx = start;
            for (int k = 0; k <= n; k++)
            {
                list.Add(ring[idx]);
                if (idx == end) break;
                idx = (idx + 1) % n;
            }
            return list;
        }

        private static int FindNearest(List<PointF> pts, float x, float y)
        {
            // Compares squared distances, and the first of any tied points wins.
            int best = 0;
            float bestD = float.MaxValue;
            for (int i = 0; i < pts.Count; i++)
            {
                float dx = pts[i].X - x, dy = pts[i].Y - y;
                float d = dx * dx + dy * dy;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Gives the reference size that the thickness percentage is applied to. Each bounding side
        /// is at least 8.
        /// </summary>
        private static float EstimateShortDim(List<PointF> spine, SchematicSmartArrowOptions opt)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var p in spine)
            {
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            }
            float bw = Math.Max(8f, maxX - minX);
            float bh = Math.Max(8f, maxY - minY);
            if (opt.PathKind == SmartArrowPathKind.RingArc)
            {
                // Ring arcs are sized from their radius: 55% of half the diameter, and at least 8.
                float rOut = CmToPxLike(opt.LengthCm) * 0.5f;
                return Math.Max(8f, rOut * 0.55f);
            }
            // The height is taken as at least the bend, so flat paths still get a real width. A
            // straight spine 200 long takes the converted bend unless that is more than 200.
            return Math.Min(bw, Math.Max(bh, CmToPxLike(opt.BendCm)));
        }

        /// <summary>
        /// Scales all polygons by one factor, keeping their proportions, and centres them inside
        /// the padded box. The lists are changed in place.
        /// </summary>
        private static void FitPolysToBox(List<List<PointF>> polys, RectangleF box, float pad)
        {
            if (polys == null || polys.Count == 0) return;
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var poly in polys)
                foreach (var p in poly)
                {
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                }
            float bw = Math.Max(1f, maxX - minX);
            float bh = Math.Max(1f, maxY - minY);
            var target = new RectangleF(box.X + pad, box.Y + pad, box.Width - pad * 2f, box.Height - pad * 2f);
            // For example, shapes 300 × 100 in a 180 × 180 target scale by 0.6 to 180 × 60, which
            // leaves 60 above and below.
            float k = Math.Min(target.Width / bw, target.Height / bh);
            float ox = target.X + (target.Width - bw * k) * 0.5f;
            float oy = target.Y + (target.Height - bh * k) * 0.5f;
            for (int i = 0; i < polys.Count; i++)
            {
                var poly = polys[i];
                for (int j = 0; j < poly.Count; j++)
                    poly[j] = new PointF(ox + (poly[j].X - minX) * k, oy + (poly[j].Y - minY) * k);
            }
        }

        private static float EstimatePolyFlowAngleDeg(List<PointF> poly)
        {
            if (poly == null || poly.Count < 2) return 90f;
            // Takes the angle from the vertex one-eighth into the list to the one one-eighth from
            // its end. Fewer than 8 points use the first and last vertices.
            int i0 = Math.Max(0, poly.Count / 8);
            int i1 = Math.Min(poly.Count - 1, poly.Count - 1 - poly.Count / 8);
            var a = poly[i0];
            var b = poly[i1];
            float dx = b.X - a.X, dy = b.Y - a.Y;
            if (Math.Abs(dx) + Math.Abs(dy) < 1e-3f) return 90f;
            return (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
        }

        private static void Add(List<List<PointF>> dst, List<PointF> poly)
        {
            // Polygons with fewer than 3 points cannot be filled, so they are dropped.
            if (poly != null && poly.Count >= 3) dst.Add(poly);
        }

        private static void DrawFilled(Graphics g, List<PointF> pts, Color c0, Color c1, Color c2, float angle)
        {
            if (pts == null || pts.Count < 3) return;
            using (var path = new GraphicsPath())
            {
                path.AddPolygon(pts.ToArray());
                var bounds = path.GetBounds();
                if (bounds.Width < 1f || bounds.Height < 1f) return;
                // The brush covers the path bounds at the given angle with a three-stop blend:
                // first colour, second at the middle, third at the end. Bounds under 1 px wide or
                // high would give a degenerate brush, so they are skipped.
                using (var br = new LinearGradientBrush(bounds, c0, c2, angle, true))
                {
                    br.InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { c0, c1, c2 },
                        Positions = new[] { 0f, 0.5f, 1f }
                    };
                    g.FillPath(br, path);
                }
            }
        }

        /// <summary>
        /// Converts cm through ImageArrangeService.CmToPoints, so every cm-based size is in the
        /// same units as the spine points.
        /// </summary>
        private static float CmToPxLike(float cm) => (float)ImageArrangeService.CmToPoints(cm);

        private static float Dist(PointF a, PointF b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private static PointF Sub(PointF a, PointF b) => new PointF(a.X - b.X, a.Y - b.Y);
        private static PointF Lerp(PointF a, PointF b, float t) => new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        private static PointF Unit(PointF v)
        {
            float len = (float)Math.Sqrt(v.X * v.X + v.Y * v.Y);
            // A zero-length direction returns +x, so normals and tips never become NaN.
            if (len < 1e-5f) return new PointF(1f, 0f);
            return new PointF(v.X / len, v.Y / len);
        }

        private static Color Darken(Color c, float a)
        {
            // Scales each channel towards black and keeps alpha. For example, 0.30 turns 200 into
            // 140.
            float k = Math.Max(0f, 1f - a);
            return Color.FromArgb(c.A, (int)(c.R * k), (int)(c.G * k), (int)(c.B * k));
        }

        private static Color Lighten(Color c, float a)
        {
            a = Math.Max(0f, Math.Min(1f, a));
            // Moves each channel towards 255 by a fraction a, clamped to 0–1. For example, 0.40
            // turns 100 into 162.
            return Color.FromArgb(c.A, (int)(c.R + (255 - c.R) * a), (int)(c.G + (255 - c.G) * a), (int)(c.B + (255 - c.B) * a));
        }
    }
}
