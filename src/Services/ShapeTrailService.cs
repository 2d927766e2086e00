/*
 * Runs a one-click trail effect on the selected PowerPoint shapes. Options are loaded from a small
 * key=value text file, shown in a dialog, saved, and then applied to each selected shape. One
 * style duplicates the shape several times along a direction, shrinking and fading each copy. The
 * other style draws a single tapered freeform polygon behind the shape. Generated shapes carry a
 * trail tag so that later runs skip them, and the host, its trail shapes and any group share one
 * generated group id tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using EVNERIA.Models;
using EVNERIA.Services.Shape3D;
using EVNERIA.UI;
using Office = Microsoft.Office.Interop;

namespace EVNERIA.Services
{
    /// <summary>
    /// 对象一键拖尾：复制 n 份对象错开并逐渐提高透明度，或生成一条彗星形拖尾。
    /// </summary>
    internal static class ShapeTrailService
    {
        /// <summary>
        /// Only this tag marks a shape as generated. IsTrailGhost checks just this tag, so a host
        /// tagged with TagTrailHost can be selected again and given another trail.
        /// </summary>
        private const string TagTrail = "EVNERIA_SHAPE_TRAIL";
        private const string TagTrailHost = "EVNERIA_SHAPE_TRAIL_HOST";
        /// <summary>
        /// Holds the same "ST"-prefixed id on the host, on every trail shape made for it and on the
        /// group, if one is created.
        /// </summary>
        private const string TagTrailGid = "EVNERIA_SHAPE_TRAIL_GID";

        /// <summary>
        /// These Office enumeration values are passed as plain ints through late-bound dynamic
        /// calls, so the interop enum types are not needed.
        /// </summary>
        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;
        private const int MsoFalse = 0;
        private const int MsoSendToBack = 1;
        private const int MsoSendBackward = 3;
        /// <summary>
        /// The options file lives under the roaming application data folder; Save creates the
        /// folder when it is missing.
        /// </summary>
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", "shape-trail-options.txt");

        /// <summary>
        /// Any failure is reported as an InvalidOperationException whose message is shown to the
        /// user. Cancelling the dialog returns without saving or changing any shape.
        /// </summary>
        public static void RunWithDialog(Office.PowerPoint.Application app)
        {
            if (app == null)
            {
                throw new InvalidOperationException("PowerPoint 未就绪。");
            }

            // Targets are collected before the dialog opens, so the shapes that get trails are the
            // ones selected at call time.
            List<Office.PowerPoint.Shape> targets = CollectTrailTargets(app);
            if (targets.Count == 0)
            {
                throw new InvalidOperationException("请先选中至少一个对象（勿选已生成的拖尾残影）。");
            }

            ShapeTrailOptions opt = LoadOrDefault();
            using (ShapeTrailOptionsForm dlg = new ShapeTrailOptionsForm(opt))
            {
                if (OfficeModalHelper.ShowDialog(dlg, null) != System.Windows.Forms.DialogResult.OK || dlg.ConfirmedOptions == null)
                {
                    return;
                }

                opt = dlg.ConfirmedOptions;
                // Options are saved before they are applied, so they persist even when Apply
                // throws because no trail could be added.
                Save(opt);
                Apply(targets, opt);
            }
        }

        /// <summary>
        /// Returns the number of source shapes that got a trail. It throws when the list is empty
        /// or when no shape succeeds. Null entries and generated trail shapes are skipped and are
        /// not counted.
        /// </summary>
        public static int Apply(IReadOnlyList<Office.PowerPoint.Shape> targets, ShapeTrailOptions options)
        {
            if (targets == null || targets.Count == 0)
            {
                throw new InvalidOperationException("请先选中至少一个对象。");
            }

            ShapeTrailOptions opt = options ?? throw new ArgumentNullException(nameof(options));
            // Normalize is called on the caller's object itself, so the caller sees the normalized
            // values afterwards.
            opt.Normalize();

            int added = 0;
            foreach (Office.PowerPoint.Shape src in targets)
            {
                if (src == null)
                {
                    continue;
                }

                if (IsTrailGhost(src))
                {
                    continue;
                }

                // Any style value other than CometBlob takes the ghost-copy path.
                if (opt.Style == ShapeTrailStyle.CometBlob)
                {
                    if (TryAddCometBlob(src, opt))
                    {
                        added++;
                    }
                }
                else if (TryAddGhostTrail(src, opt))
                {
                    added++;
                }
            }

            if (added == 0)
            {
                throw new InvalidOperationException("未能添加拖尾，请换一个可复制的对象再试。");
            }

            return added;
        }

        /// <summary>
        /// Filters the primary selection down to non-null shapes that are not generated trail
        /// shapes.
        /// </summary>
        private static List<Office.PowerPoint.Shape> CollectTrailTargets(Office.PowerPoint.Application app)
        {
            List<Office.PowerPoint.Shape> raw = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            List<Office.PowerPoint.Shape> result = new List<Office.PowerPoint.Shape>();
            foreach (Office.PowerPoint.Shape shape in raw)
            {
                if (shape == null || IsTrailGhost(shape))
                {
                    continue;
                }

                result.Add(shape);
            }

            return result;
        }

        /// <summary>
        /// A shape whose Tags cannot be read counts as not generated, so it stays selectable.
        /// </summary>
        private static bool IsTrailGhost(Office.PowerPoint.Shape shape)
        {
            try
            {
                return !string.IsNullOrEmpty(shape.Tags[TagTrail]);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Direction trace: MotionDeg 0 gives dx = -1 and dy = 0, so copies step left of the host.
        /// MotionDeg 90 gives dx ≈ 0 and dy = 1, and because slide Top grows downward, copies step
        /// down.
        /// </summary>
        private static bool TryAddGhostTrail(Office.PowerPoint.Shape host, ShapeTrailOptions opt)
        {
            float totalLengthPt = (float)ImageArrangeService.CmToPoints(opt.LengthCm);
            double theta = opt.MotionDeg * Math.PI / 180.0;
            float dx = (float)(-Math.Cos(theta));
            float dy = (float)Math.Sin(theta);
            // The group id is "ST" followed by the first 8 hex digits of a new GUID.
            string gid = "ST" + Guid.NewGuid().ToString("N").Substring(0, 8);

            List<Office.PowerPoint.Shape> ghosts = new List<Office.PowerPoint.Shape>();
            try
            {
                // The host is tagged before any copy is made, so it keeps these tags even if every
                // copy later fails. Tag errors are ignored.
                host.Tags.Add(TagTrailHost, "1");
                host.Tags.Add(TagTrailGid, gid);
            }
            catch
            {
                // 忽略标签失败
            }

            for (int i = 1; i <= opt.GhostCount; i++)
            {
                // t runs from 1/n up to 1. For example, n = 4 gives t = 0.25, 0.5, 0.75 and 1, so
                // the last copy sits at the full trail length.
                float t = opt.GhostCount > 0 ? (float)i / opt.GhostCount : 1f;
                Office.PowerPoint.Shape ghost = Shape3DArrayPlacement.DuplicateShapeInPlace(host);
                if (ghost == null)
                {
                    continue;
                }

                try
                {
                    ghost.Name = "TrailGhost_" + gid + "_" + i.ToString(CultureInfo.InvariantCulture);
                    ghost.Tags.Add(TagTrail, "1");
                    ghost.Tags.Add(TagTrailGid, gid);

                    // Each copy is first placed at its offset along the direction, measured from
                    // the host's top-left corner.
                    float dist = totalLengthPt * t;
                    ghost.Left = host.Left + dx * dist;
                    ghost.Top = host.Top + dy * dist;

                    // Copies shrink linearly with t, down to a floor of 35%. For example,
                    // TailScaleDown 0.5 at t = 1 gives 0.5, while TailScaleDown 0.9 at t = 1 gives
                    // 0.1, which is raised to 0.35.
                    float scale = 1f - opt.TailScaleDown * t;
                    if (scale < 0.35f)
                    {
                        scale = 0.35f;
                    }

                    // The center is captured before resizing and the position is restored from it
                    // afterwards, so each copy shrinks around its own center. Width and height
                    // never drop below 2 pt.
                    float cx = ghost.Left + ghost.Width * 0.5f;
                    float cy = ghost.Top + ghost.Height * 0.5f;
                    ghost.Width = Math.Max(2f, host.Width * scale);
                    ghost.Height = Math.Max(2f, host.Height * scale);
                    ghost.Left = cx - ghost.Width * 0.5f;
                    ghost.Top = cy - ghost.Height * 0.5f;

                    // Transparency blends from 0.25 toward TailTransparency as t grows. For
                    // example, TailTransparency 0.85 with 4 copies gives 0.4, 0.55, 0.7 and 0.85.
                    float tr = 0.25f + (opt.TailTransparency - 0.25f) * t;
                    TrySetTransparency(ghost, tr);
                    // The soft-edge radius grows from 0.6× to 1.4× SoftEdgePt along the trail.
                    TrySoftEdge(ghost, opt.SoftEdgePt * (0.6f + 0.8f * t));
                    TrySendBackward(ghost);
                    ghosts.Add(ghost);
                }
                catch
                {
                    try
                    {
                        ghost.Delete();
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            // A second backward pass runs from the farthest copy to the nearest. The host is then
            // brought to the front so that it stays above all of its copies.
            for (int i = ghosts.Count - 1; i >= 0; i--)
            {
                TrySendBackward(ghosts[i]);
            }

            TryBringToFront(host);

            // Grouping is attempted only when at least one copy survived.
            if (opt.GroupWithOriginal && ghosts.Count > 0)
            {
                TryGroup(host, ghosts, gid);
            }

            return ghosts.Count > 0;
        }

        /// <summary>
        /// Builds a five-point polygon. Two base points lie across the host center on the
        /// perpendicular (px, py) at ±span. Three points sit at the tip, totalLengthPt along (dx,
        /// dy). For example, a 100×60 host gives span = 42 and headR = 9, so the tip points spread
        /// ±1.35 pt sideways.
        /// </summary>
        private static bool TryAddCometBlob(Office.PowerPoint.Shape host, ShapeTrailOptions opt)
        {
            float totalLengthPt = (float)ImageArrangeService.CmToPoints(opt.LengthCm);
            double theta = opt.MotionDeg * Math.PI / 180.0;
            float dx = (float)(-Math.Cos(theta));
            float dy = (float)Math.Sin(theta);
            float px = -dy;
            float py = dx;

            float cx0 = host.Left + host.Width * 0.5f;
            float cy0 = host.Top + host.Height * 0.5f;
            float span = Math.Max(host.Width, host.Height) * 0.42f;
            float tipX = cx0 + dx * totalLengthPt;
            float tipY = cy0 + dy * totalLengthPt;
            float headR = Math.Max(4f, Math.Min(host.Width, host.Height) * 0.15f);

            List<(float X, float Y)> points = new List<(float, float)>
            {
                (cx0 + px * span, cy0 + py * span),
                (cx0 - px * span, cy0 - py * span),
                (tipX - px * headR * 0.15f, tipY - py * headR * 0.15f),
                (tipX, tipY),
                (tipX + px * headR * 0.15f, tipY + py * headR * 0.15f)
            };

            Office.PowerPoint.Shape ff;
            string gid;
            try
            {
                // host.Parent is used late-bound as the container whose Shapes collection builds
                // the freeform next to the host.
                object shapes = host.Parent;
                dynamic f = ((dynamic)shapes).Shapes.BuildFreeform(MsoEditingCorner, points[0].X, points[0].Y);
                for (int bi = 1; bi < points.Count; bi++)
                {
                    f.AddNodes(MsoSegmentLine, 1, points[bi].X, points[bi].Y);
                }

                // If building or converting the freeform fails, nothing has been tagged or created
                // yet, so returning false leaves the slide unchanged.
                ff = (Office.PowerPoint.Shape)f.ConvertToShape();
            }
            catch
            {
                return false;
            }

            gid = "ST" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                ff.Name = "TrailComet_" + gid;
                ff.Tags.Add(TagTrail, "1");
                ff.Tags.Add(TagTrailGid, gid);
                host.Tags.Add(TagTrailHost, "1");
                host.Tags.Add(TagTrailGid, gid);

                // 彗尾本体：隐藏描边、使用纯色填充
                dynamic ffLine = ff.Line;
                // The outline is hidden. Fill visibility is set to -1, the Office true value, so
                // that the solid fill shows.
                ffLine.Visible = MsoFalse;
                dynamic ffFill = ff.Fill;
                ffFill.Visible = -1;
                ffFill.Solid();

                TryCopyFillColor(host, ff);
                // Tail transparency is 90% of the setting, capped at 0.75. For example, 0.9 gives
                // 0.81, which is lowered to 0.75.
                TrySetTransparency(ff, Math.Min(0.75f, opt.TailTransparency * 0.9f));
                // The soft edge is at least a quarter of span, so the polygon's sharp corners are
                // blurred even when SoftEdgePt is small.
                TrySoftEdge(ff, Math.Max(opt.SoftEdgePt, span * 0.25f));
                // The comet is sent to the very back of the slide, and the host is then raised
                // above it.
                TrySendToBack(ff);
                TryBringToFront(host);

                if (opt.GroupWithOriginal)
                {
                    TryGroup(host, new List<Office.PowerPoint.Shape> { ff }, gid);
                }

                return true;
            }
            catch
            {
                // On any failure after conversion, the freeform is deleted and the host counts as
                // not handled.
                try
                {
                    ff.Delete();
                }
                catch
                {
                    // ignore
                }

                return false;
            }
        }

        /// <summary>
        /// Copies the host's fill color onto the destination. If the host fill is not visible, or
        /// reading it throws, a fixed fallback color is used instead.
        /// </summary>
        private static void TryCopyFillColor(Office.PowerPoint.Shape host, Office.PowerPoint.Shape dest)
        {
            try
            {
                dynamic fill = ((dynamic)host).Fill;
                if (fill.Visible == 0)
                {
                    dynamic fillDest = ((dynamic)dest).Fill;
                    fillDest.ForeColor.RGB = 6000601;
                    return;
                }

                ((dynamic)dest).Fill.ForeColor.RGB = fill.ForeColor.RGB;
            }
            catch
            {
                try
                {
                    dynamic fillDest = ((dynamic)dest).Fill;
                    fillDest.ForeColor.RGB = 6000601;
                }
                catch
                {
                    // ignore
                }
            }
        }

        private static void TrySetTransparency(Office.PowerPoint.Shape shape, float transparency)
        {
            // Transparency is clamped to the range 0 to 0.95. The outline gets 0.05 more, also
            // capped at 0.95, so it fades slightly faster than the fill. Fill and line are set
            // separately, so a shape lacking one of them still gets the other.
            transparency = Math.Max(0f, Math.Min(0.95f, transparency));
            try
            {
                dynamic fill = ((dynamic)shape).Fill;
                fill.Transparency = transparency;
            }
            catch
            {
                // ignore
            }

            try
            {
                dynamic line = ((dynamic)shape).Line;
                line.Transparency = Math.Min(0.95f, transparency + 0.05f);
            }
            catch
            {
                // ignore
            }
        }

        private static void TrySoftEdge(Office.PowerPoint.Shape shape, float radiusPt)
        {
            // Radii of 0.1 pt or less are skipped, leaving any existing soft edge untouched.
            if (radiusPt <= 0.1f)
            {
                return;
            }

            try
            {
                dynamic soft = ((dynamic)shape).SoftEdge;
                soft.Radius = radiusPt;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Moves the shape one step back in z-order. Errors are ignored.
        /// </summary>
        private static void TrySendBackward(Office.PowerPoint.Shape shape)
        {
            try
            {
                ((dynamic)shape).ZOrder(MsoSendBackward);
            }
            catch
            {
                // ignore
            }
        }

        private static void TrySendToBack(Office.PowerPoint.Shape shape)
        {
            try
            {
                ((dynamic)shape).ZOrder(MsoSendToBack);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Z-order command 0 brings the shape to the front.
        /// </summary>
        private static void TryBringToFront(Office.PowerPoint.Shape shape)
        {
            try
            {
                ((dynamic)shape).ZOrder(0);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Groups the host and its trail shapes by looking up their names, with the host listed
        /// first. Any failure leaves the shapes ungrouped, without an error. The group gets the
        /// same group id tag.
        /// </summary>
        private static void TryGroup(Office.PowerPoint.Shape host, List<Office.PowerPoint.Shape> trails, string gid)
        {
            try
            {
                var list = new object[trails.Count + 1];
                list[0] = host.Name;
                for (int i = 0; i < trails.Count; i++)
                {
                    list[i + 1] = trails[i].Name;
                }

                object parent = host.Parent;
                dynamic sel = ((dynamic)parent).Shapes.Range(list);
                dynamic group = sel.Group();
                try
                {
                    group.Tags.Add(TagTrailGid, gid);
                }
                catch
                {
                    // ignore
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Starts from defaults and applies each recognized key. Keys are case-insensitive; unknown
        /// keys and unparsable values are skipped. A later duplicate key overrides an earlier one.
        /// A read error keeps the values parsed so far. Normalize runs in every case.
        /// </summary>
        private static ShapeTrailOptions LoadOrDefault()
        {
            ShapeTrailOptions opt = new ShapeTrailOptions();
            try
            {
                if (!File.Exists(StorePath))
                {
                    return opt;
                }

                foreach (string line in File.ReadAllLines(StorePath))
                {
                    // Splitting at the first '=' only lets a value itself contain '='.
                    string[] kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length != 2)
                    {
                        continue;
                    }

                    string k = kv[0].Trim();
                    string v = kv[1].Trim();
                    if (k.Equals("Style", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(v, out int style))
                    {
                        opt.Style = (ShapeTrailStyle)style;
                    }
                    else if (k.Equals("MotionDeg", StringComparison.OrdinalIgnoreCase)
                        && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float mo))
                    {
                        opt.MotionDeg = mo;
                    }
                    else if (k.Equals("LengthCm", StringComparison.OrdinalIgnoreCase)
                        && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float len))
                    {
                        opt.LengthCm = len;
                    }
                    else if (k.Equals("GhostCount", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(v, out int n))
                    {
                        opt.GhostCount = n;
                    }
                    else if (k.Equals("TailScaleDown", StringComparison.OrdinalIgnoreCase)
                        && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float td))
                    {
                        opt.TailScaleDown = td;
                    }
                    else if (k.Equals("TailTransparency", StringComparison.OrdinalIgnoreCase)
                        && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float tt))
                    {
                        opt.TailTransparency = tt;
                    }
                    else if (k.Equals("SoftEdgePt", StringComparison.OrdinalIgnoreCase)
                        && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float se))
                    {
                        opt.SoftEdgePt = se;
                    }
                    else if (k.Equals("GroupWithOriginal", StringComparison.OrdinalIgnoreCase)
                        && bool.TryParse(v, out bool gr))
                    {
                        opt.GroupWithOriginal = gr;
                    }
                }
            }
            catch
            {
                // ignore
            }

            opt.Normalize();
            return opt;
        }

        /// <summary>
        /// Writes one key=value line per option, in the same format LoadOrDefault reads. Floats are
        /// rounded to at most two decimals, so 1.234 is stored as "1.23". The bool is written as
        /// "True" or "False", which bool.TryParse accepts. Write errors are ignored.
        /// </summary>
        private static void Save(ShapeTrailOptions opt)
        {
            try
            {
                opt.Normalize();
                string folder = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                File.WriteAllLines(StorePath, new[]
                {
                    "Style=" + ((int)opt.Style).ToString(CultureInfo.InvariantCulture),
                    "MotionDeg=" + opt.MotionDeg.ToString("0.##", CultureInfo.InvariantCulture),
                    "LengthCm=" + opt.LengthCm.ToString("0.##", CultureInfo.InvariantCulture),
                    "GhostCount=" + opt.GhostCount.ToString(CultureInfo.InvariantCulture),
                    "TailScaleDown=" + opt.TailScaleDown.ToString("0.##", CultureInfo.InvariantCulture),
                    "TailTransparency=" + opt.TailTransparency.ToString("0.##", CultureInfo.InvariantCulture),
                    "SoftEdgePt=" + opt.SoftEdgePt.ToString("0.##", CultureInfo.InvariantCulture),
                    "GroupWithOriginal=" + opt.GroupWithOriginal.ToString(CultureInfo.InvariantCulture)
                });
            }
            catch
            {
                // ignore
            }
        }
    }
}
