/*
 * Builds a ring-shaped diagram of layered sectors on a PowerPoint slide and can later recolor one
 * that already exists. RunWithDialog captures the current slide, shows the options dialog, saves
 * the chosen options, finds the slide again and calls GenerateOnSlide. That method centres the
 * ring on the slide and adds one shape per sector. It tries a vector freeform first and falls back
 * to a per-sector PNG picture, or to one composite picture for the host that HostLooksLikeWps
 * detects. Every shape carries tags, and a per-run gid tag ties them together. TryRecolorExisting
 * finds shapes by their layer and sector tags and refills them from the palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Drawing = System.Drawing;
using MsPowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 中心环形彩图「综述图」：先弹出样式设置对话框，再在主线程绘制、写标签并成组。
    /// 优先矢量自由曲线扇区（与预览/绘制同一几何）；不支持则位图回退。
    /// 已生成后的改色由 TryRecolorExisting 处理（带标签的扇区）。
    /// </summary>
    internal static class SummaryDiagramService
    {
        /// <summary>
        /// Office enum values passed as plain ints through late-bound dynamic calls: a corner node,
        /// a straight segment, and the true/false tri-state values used for Visible properties and
        /// AddPicture flags.
        /// </summary>
        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;
        private const int MsoTriStateTrue = -1;
        private const int MsoTriStateFalse = 0;
        /// <summary>
        /// The separate Pic pair feeds the integer overload tried when AddPicture rejects bool
        /// arguments.
        /// </summary>
        private const int MsoTriStateFalsePic = 0;
        private const int MsoTriStateTruePic = -1;

        /// <summary>主线程入口：幻灯片捕获 → WPF 对话框 → 保存 → 生成入组。</summary>
        public static void RunWithDialog(MsPowerPoint.Application app)
        {
            // A null application is treated as a hard error, unlike TryRecolorExisting, which
            // returns 0.
            if (app == null)
            {
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            }

            MsPowerPoint.DocumentWindow ui = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (ui == null || ui.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            MsPowerPoint.Slide slide = null;
            try
            {
                // The view's Slide is read a second time under try because the cast or the COM
                // access can throw, and the null check below collapses both failure cases into one
                // message.
                slide = ui.View?.Slide as MsPowerPoint.Slide;
            }
            catch
            {
            }

            if (slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            // The stored options seed the dialog, so it opens with the last saved style.
            SummaryDiagramOptions initial = SummaryDiagramStyleStore.LoadOrDefault();
            WpfApplicationHost.Ensure();
            UI.Wpf.SummaryDiagramOptionsWindow win =
                new UI.Wpf.SummaryDiagramOptionsWindow(initial, app);
            bool? ok = UI.Wpf.WpfWindowHelper.ShowDialog(win, app);
            // The run goes ahead if either signal reports acceptance, so a window that sets
            // Confirmed but returns a non-true dialog result still generates.
            if (ok != true && !win.Confirmed)
            {
                return;
            }

            SummaryDiagramOptions opt = win.UserOptions;
            if (opt == null)
            {
                return;
            }

            // Options are saved before the slide is resolved and drawn, so they persist even when
            // generation throws afterwards.
            SummaryDiagramStyleStore.Save(opt);

            // WPF 模态关闭后重新定位当前页
            MsPowerPoint.Slide target = TryResolveSlide(app, slide);
            if (target == null)
            {
                throw new InvalidOperationException("对话框关闭后无法定位当前幻灯片，请选中一页后再生成。");
            }

            GenerateOnSlide(target, opt);
        }

        /// <summary>
        /// 仅对带 EVNERIA_SUMMARY_LAYER/SECTOR 的扇区按层-扇区区块配色重上色。
        /// </summary>
        internal static int TryRecolorExisting(MsPowerPoint.Application app, SummaryDiagramOptions opt)
        {
            if (app == null)
            {
                return 0;
            }

            // NormalizeLayers runs on the result of Clone, or on freshly loaded stored options
            // when opt is null, before any palette lookup.
            opt = opt?.Clone() ?? SummaryDiagramStyleStore.LoadOrDefault();
            opt.NormalizeLayers();

            List<TaggedSector> list = CollectTaggedSectorsPreferSelection(app);
            if (list.Count == 0)
            {
                return 0;
            }

            // The undo hook is reached only when at least one sector was found, and it runs once
            // before any fill changes.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            int n = 0;
            foreach (TaggedSector item in list)
            {
                // The colour is looked up from the indices parsed out of the tags, not from the
                // shape's position, so the same layer/sector pair always gets the same palette
                // entry.
                Drawing.Color c = SummaryDiagramPalette.GetSectorColor(opt, item.SectorIndex, item.LayerIndex);
                ApplyFill(item.Shape, c);
                n++;
            }

            return n;
        }

        /// <summary>
        /// Collects tagged sectors from the selection first. Only when the selection yields none
        /// does it scan every top-level shape on the slide in the current view. The seen set is
        /// shared between both passes and all recursion, so a shape Id is listed at most once.
        /// </summary>
        private static List<TaggedSector> CollectTaggedSectorsPreferSelection(MsPowerPoint.Application app)
        {
            List<TaggedSector> list = new List<TaggedSector>();
            HashSet<int> seen = new HashSet<int>();

            // A selected group that contains sectors is handled through the recursion, so
            // selecting the whole diagram recolors every sector in it.
            foreach (MsPowerPoint.Shape sel in ShapePictureHelper.CollectSelectedShapes(app))
            {
                CollectTaggedSectorsRecursive(sel, list, seen);
            }

            if (list.Count > 0)
            {
                return list;
            }

            MsPowerPoint.Slide slide = ShapePictureHelper.TryGetUiDocumentWindow(app)?.View?.Slide as MsPowerPoint.Slide;
            if (slide?.Shapes == null)
            {
                return list;
            }

            try
            {
                // An exception partway through the slide scan ends the scan but keeps the sectors
                // already found.
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    CollectTaggedSectorsRecursive(slide.Shapes[i], list, seen);
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Depth-first walk: a shape with both sector tags is added and not descended into; an
        /// untagged group is opened and each member is visited; any other shape is ignored.
        /// </summary>
        private static void CollectTaggedSectorsRecursive(
            MsPowerPoint.Shape shape,
            List<TaggedSector> list,
            HashSet<int> seen)
        {
            if (shape == null)
            {
                return;
            }

            if (TryReadSectorTags(shape, out int layer, out int sector))
            {
                // Duplicates are filtered by shape Id. If Id cannot be read, the shape is added
                // without the duplicate check.
                int id;
                try
                {
                    id = shape.Id;
                    if (seen.Add(id))
                    {
                        list.Add(new TaggedSector(shape, layer, sector));
                    }
                }
                catch
                {
                    list.Add(new TaggedSector(shape, layer, sector));
                }

                return;
            }

            if (!TryIsGroup(shape))
            {
                return;
            }

            try
            {
                dynamic grp = shape;
                // GroupItems is one-based; an exception while walking a group stops that group
                // only, and earlier members stay in the list.
                for (int i = 1; i <= (int)grp.GroupItems.Count; i++)
                {
                    CollectTaggedSectorsRecursive((MsPowerPoint.Shape)grp.GroupItems[i], list, seen);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reports true only when both tag names are present (compared case-insensitively). A value
        /// that fails to parse leaves that index at 0, because int.TryParse writes 0 on failure. If
        /// a tag name occurs twice, the later value wins.
        /// </summary>
        private static bool TryReadSectorTags(MsPowerPoint.Shape shape, out int layer, out int sector)
        {
            layer = sector = 0;
            if (shape?.Tags == null)
            {
                return false;
            }

            bool hasLayer = false;
            bool hasSector = false;
            try
            {
                for (int i = 1; i <= shape.Tags.Count; i++)
                {
                    string n = shape.Tags.Name(i);
                    string v = shape.Tags.Value(i);
                    if (string.Equals(n, "EVNERIA_SUMMARY_LAYER", StringComparison.OrdinalIgnoreCase))
                    {
                        // The parse result is ignored on purpose here: the presence of the tag,
                        // not its value, sets hasLayer.
                        int.TryParse(v, out layer);
                        hasLayer = true;
                    }
                    else if (string.Equals(n, "EVNERIA_SUMMARY_SECTOR", StringComparison.OrdinalIgnoreCase))
                    {
                        int.TryParse(v, out sector);
                        hasSector = true;
                    }
                }
            }
            catch
            {
            }

            return hasLayer && hasSector;
        }

        /// <summary>
        /// Compares the late-bound Type to the group value of the Office shape-type enum; any
        /// failure to read it counts as not a group.
        /// </summary>
        private static bool TryIsGroup(MsPowerPoint.Shape shape)
        {
            const int MsoGroup = 6;
            try
            {
                dynamic sh = shape;
                return (int)sh.Type == MsoGroup;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 在「指定幻灯片」上按选项布置所有层×扇区形状（不依赖当前编辑区）。
        /// </summary>
        internal static void GenerateOnSlide(MsPowerPoint.Slide slide, SummaryDiagramOptions opt)
        {
            if (slide == null)
            {
                throw new ArgumentNullException(nameof(slide));
            }

            opt = opt?.Clone() ?? SummaryDiagramStyleStore.LoadOrDefault();
            opt.NormalizeLayers();

            float diameterPt = (float)ImageArrangeService.CmToPoints(opt.DiameterCm);
            GetSlideSizePt(slide, out float slideW, out float slideH);
            float left = (slideW - diameterPt) * 0.5f;
            float top = (slideH - diameterPt) * 0.5f;
            float cx = left + diameterPt * 0.5f;
            float cy = top + diameterPt * 0.5f;
            float maxR = diameterPt * 0.5f;
            // One gid per run is written to every shape and to the group, so shapes from the same
            // generation can be told apart from other runs.
            string gid = Guid.NewGuid().ToString("N");

            // WPS 不支持 BuildFreeform：整体走位图
            if (HostLooksLikeWps(slide))
            {
                // keepTempFile is true on this path, so the composite PNG is not deleted from
                // here.
                if (TryAddCompositeRaster(slide, left, top, diameterPt, opt, gid, keepTempFile: true) == null)
                {
                    throw new InvalidOperationException("未能在当前页生成综述图（位图回退失败）。");
                }

                return;
            }

            List<MsPowerPoint.Shape> all = new List<MsPowerPoint.Shape>();
            // Each sector goes through TryAddSectorShape on its own, so one run can mix freeform
            // and picture sectors. Sectors that produce neither are skipped rather than failing
            // the run.
            foreach (SummaryDiagramSectorGeom sector in SummaryDiagramGeometry.EnumerateSectors(opt))
            {
                MsPowerPoint.Shape sh = TryAddSectorShape(slide, left, top, cx, cy, maxR, sector, opt, gid);
                if (sh != null)
                {
                    all.Add(sh);
                }
            }

            if (all.Count == 0)
            {
                throw new InvalidOperationException("未能生成任何扇区，请调整层数、厚度或分割数后重试。");
            }

            // Grouping is optional. TryGroupShapes also does nothing with fewer than two shapes,
            // so a one-sector diagram stays ungrouped.
            if (opt.GroupAfterGenerate)
            {
                TryGroupShapes(slide, all, gid);
            }
        }

        /// <summary>
        /// Tries the vector freeform first; a null result from it, for any reason, leads to a PNG
        /// picture of the same sector in the same bounding box.
        /// </summary>
        private static MsPowerPoint.Shape TryAddSectorShape(
            MsPowerPoint.Slide slide,
            float boxLeft,
            float boxTop,
            float cx,
            float cy,
            float maxRadius,
            SummaryDiagramSectorGeom sector,
            SummaryDiagramOptions opt,
            string gid)
        {
            MsPowerPoint.Shape freeform = TryAddFreeformSector(slide, cx, cy, maxRadius, sector, opt, gid);
            if (freeform != null)
            {
                return freeform;
            }

            return TryAddRasterSector(slide, boxLeft, boxTop, cx, cy, maxRadius, sector, opt, gid);
        }

        private static MsPowerPoint.Shape TryAddFreeformSector(
            MsPowerPoint.Slide slide,
            float cx,
            float cy,
            float maxRadius,
            SummaryDiagramSectorGeom sector,
            SummaryDiagramOptions opt,
            string gid)
        {
            float outerR = maxRadius * sector.OuterNorm;
            float innerR = maxRadius * sector.InnerNorm;
            // The angular gap depends on the outer radius fraction, so the same point gap gives a
            // smaller angle on outer rings than on inner ones.
            float gapAng = SummaryDiagramGeometry.ComputeAngularGapDeg(
                opt.SectorGapPt, sector.OuterNorm, opt.DiameterCm);

            List<(float X, float Y)> pts = SummaryDiagramGeometry.BuildAnnularSectorPoints(
                cx,
                cy,
                innerR,
                outerR,
                sector.StartDegCw,
                sector.EndDegCw,
                opt.EndCapStyle,
                gapAng);

            // Fewer than three points cannot form an area. Returning null here sends the sector to
            // the raster fallback.
            if (pts.Count < 3)
            {
                return null;
            }

            try
            {
                // The freeform builder is given an explicitly closed outline. The first point is
                // appended when the ends differ, and the append changes pts before the node loop
                // reads it.
                EnsureClosedPolygon(pts);

                // Ids are captured before building, so the new shape can still be found when
                // ConvertToShape throws or returns something that is not a Shape.
                HashSet<int> before = SnapshotShapeIds(slide);
                dynamic sld = slide;
                dynamic bld = sld.Shapes.BuildFreeform(
                    MsoEditingCorner,
                    pts[0].X,
                    pts[0].Y);

                // Node 0 is the start point given to BuildFreeform, so the loop adds straight
                // corner segments from index 1 through the closing point.
                for (int i = 1; i < pts.Count; i++)
                {
                    bld.AddNodes(
                        MsoSegmentLine,
                        MsoEditingCorner,
                        pts[i].X,
                        pts[i].Y);
                }

                dynamic converted = null;
                try
                {
                    converted = bld.ConvertToShape();
                }
                catch
                {
                }

                // TryFindNewShape returns the last shape, in collection order, whose Id was not in
                // the snapshot.
                MsPowerPoint.Shape sh = converted as MsPowerPoint.Shape ?? TryFindNewShape(slide, before);
                if (sh == null)
                {
                    return null;
                }

                StyleSectorShape(sh, sector, opt, gid);
                return sh;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Draws every sector into one transparent bitmap and places it as a single square picture
        /// covering the diagram box. Returns null when the diameter is under 8 pt or any step
        /// fails.
        /// </summary>
        private static MsPowerPoint.Shape TryAddCompositeRaster(
            MsPowerPoint.Slide slide,
            float left,
            float top,
            float diameterPt,
            SummaryDiagramOptions opt,
            string gid,
            bool keepTempFile)
        {
            if (slide == null || diameterPt < 8f)
            {
                return null;
            }

            // Renders at about four pixels per point, with a floor of 256. For example, a 300 pt
            // diameter gives 1200 px, while 50 pt would give 200 and is raised to 256.
            int side = Math.Max(256, (int)Math.Ceiling(diameterPt * 4f));
            string path = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "evneria-summary-all-" + Guid.NewGuid().ToString("N") + ".png");

            try
            {
                using (Drawing.Bitmap bmp = new Drawing.Bitmap(side, side, Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Drawing.Graphics g = Drawing.Graphics.FromImage(bmp))
                    {
                        g.Clear(Drawing.Color.Transparent);
                        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        Drawing.RectangleF box = new Drawing.RectangleF(0f, 0f, side, side);
                        foreach (SummaryDiagramSectorGeom sector in SummaryDiagramGeometry.EnumerateSectors(opt))
                        {
                            // DrawSector is given the whole bitmap square as its box, so each
                            // sector's placement comes from its own normalised geometry and not
                            // from slide coordinates.
                            SummaryDiagramGeometry.DrawSector(g, box, sector, opt, 1f);
                        }
                    }

                    bmp.Save(path, Drawing.Imaging.ImageFormat.Png);
                }

                HashSet<int> before = SnapshotShapeIds(slide);
                dynamic sld = slide;
                dynamic picObj = null;
                try
                {
                    // The two booleans are AddPicture's LinkToFile false and SaveWithDocument
                    // true, so the image is embedded and not linked to the temp file.
                    picObj = sld.Shapes.AddPicture(
                        path,
                        false,
                        true,
                        left,
                        top,
                        diameterPt,
                        diameterPt);
                }
                catch
                {
                    try
                    {
                        dynamic sldFb = slide;
                        // Retry with the same flags as Office tri-state ints, for hosts whose late
                        // binding rejects bool arguments.
                        picObj = sldFb.Shapes.AddPicture(path, MsoTriStateFalsePic, MsoTriStateTruePic, left, top, diameterPt, diameterPt);
                    }
                    catch
                    {
                    }
                }

                MsPowerPoint.Shape sh = picObj as MsPowerPoint.Shape ?? TryFindNewShape(slide, before);
                if (sh == null)
                {
                    return null;
                }

                // Only root and gid tags are written here, with no layer or sector tags, so
                // TryRecolorExisting will not pick this picture up.
                SummaryDiagramTags.SetOrAdd(sh, "EVNERIA_SUMMARY_ROOT", "1");
                SummaryDiagramTags.SetOrAdd(sh, "EVNERIA_SUMMARY_GID", gid);
                try
                {
                    sh.Name = "综述图";
                }
                catch
                {
                }

                try
                {
                    dynamic sel = sh;
                    sel.Select();
                }
                catch
                {
                }

                return sh;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (!keepTempFile)
                {
                    TryDeleteTempPicture(path);
                }
            }
        }

        /// <summary>WPS 宿主不支持 BuildFreeform，需走位图回退。</summary>
        private static bool HostLooksLikeWps(MsPowerPoint.Slide slide)
        {
            if (OfficeHostRuntime.IsWps || OfficeHostRuntime.PeekIsWpsProcess())
            {
                return true;
            }

            try
            {
                // Slide.Parent is the presentation, whose Application property gives the host
                // object queried below.
                object pres = slide.Parent;
                dynamic dyn = ((dynamic)pres).Application;
                string path = null;
                try { path = dyn.Path as string; } catch { }
                if (!string.IsNullOrEmpty(path))
                {
                    if (path.IndexOf("WPS Office", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        path.IndexOf("Kingsoft", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                string name = null;
                try { name = dyn.Name as string; } catch { }
                if (!string.IsNullOrEmpty(name) &&
                    (name.IndexOf("WPS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     name.IndexOf("金山", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Draws a single sector into a square PNG sized to the whole ring and places it over the
        /// full diagram box, so every raster sector shares the same frame and lines up with the
        /// others. The temp file is deleted in finally, except when TryDeleteTempPicture skips
        /// deletion.
        /// </summary>
        private static MsPowerPoint.Shape TryAddRasterSector(
            MsPowerPoint.Slide slide,
            float boxLeft,
            float boxTop,
            float cx,
            float cy,
            float maxRadius,
            SummaryDiagramSectorGeom sector,
            SummaryDiagramOptions opt,
            string gid)
        {
            float outerR = maxRadius * sector.OuterNorm;
            float innerR = maxRadius * sector.InnerNorm;
            // A ring thinner than half a point is skipped, and null is returned; GenerateOnSlide
            // then leaves that sector out.
            if (outerR <= innerR + 0.5f)
            {
                return null;
            }

            float diameterPt = maxRadius * 2f;
            // One pixel per point, at least 8. The radii are scaled by side / diameterPt because
            // of the ceiling: for a 300.4 pt diameter, side = 301 and an outer radius of 150 pt
            // becomes about 150.3 px.
            int side = Math.Max(8, (int)Math.Ceiling(diameterPt));
            string path = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "evneria-summary-" + Guid.NewGuid().ToString("N") + ".png");

            try
            {
                // The palette colour is baked into the bitmap, so ApplyFill in a later recolor
                // changes the picture's fill and not these pixels.
                Drawing.Color col = SummaryDiagramPalette.GetSectorColor(opt, sector.SectorIndex, sector.LayerIndex);

                using (Drawing.Bitmap bmp = new Drawing.Bitmap(side, side, Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Drawing.Graphics g = Drawing.Graphics.FromImage(bmp))
                    {
                        g.Clear(Drawing.Color.Transparent);
                        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        using (Drawing.SolidBrush brush = new Drawing.SolidBrush(col))
                        {
                            float gapAng = SummaryDiagramGeometry.ComputeAngularGapDeg(
                                opt.SectorGapPt, sector.OuterNorm, opt.DiameterCm);
                            SummaryDiagramGeometry.FillAnnularSector(
                                g,
                                brush,
                                side * 0.5f,
                                side * 0.5f,
                                innerR * side / diameterPt,
                                outerR * side / diameterPt,
                                sector.StartDegCw,
                                sector.EndDegCw,
                                opt.EndCapStyle,
                                gapAng);
                        }
                    }

                    bmp.Save(path, Drawing.Imaging.ImageFormat.Png);
                }

                HashSet<int> before = SnapshotShapeIds(slide);
                dynamic sld = slide;
                dynamic picObj = null;
                try
                {
                    picObj = sld.Shapes.AddPicture(
                        path,
                        false,
                        true,
                        boxLeft,
                        boxTop,
                        diameterPt,
                        diameterPt);
                }
                catch
                {
                    try
                    {
                        dynamic sldFb = slide;
                        picObj = sldFb.Shapes.AddPicture(path, MsoTriStateFalsePic, MsoTriStateTruePic, boxLeft, boxTop, diameterPt, diameterPt);
                    }
                    catch
                    {
                    }
                }

                MsPowerPoint.Shape sh = picObj as MsPowerPoint.Shape ?? TryFindNewShape(slide, before);
                if (sh == null)
                {
                    return null;
                }

                TagSectorShape(sh, sector, gid);
                return sh;
            }
            catch
            {
                return null;
            }
            finally
            {
                TryDeleteTempPicture(path);
            }
        }

        /// <summary>
        /// The freeform path sets fill, outline and tags in that order. Tags are written last, so
        /// only a shape that reached this point carries the layer and sector indices.
        /// </summary>
        private static void StyleSectorShape(
            MsPowerPoint.Shape sh,
            SummaryDiagramSectorGeom sector,
            SummaryDiagramOptions opt,
            string gid)
        {
            if (sh == null)
            {
                return;
            }

            Drawing.Color col = SummaryDiagramPalette.GetSectorColor(opt, sector.SectorIndex, sector.LayerIndex);
            ApplyFill(sh, col);
            ApplyGapLine(sh, opt.SectorGapPt);
            TagSectorShape(sh, sector, gid);
        }

        /// <summary>
        /// The four tags written here are the only ones TryReadSectorTags and the root/gid markers
        /// rely on. The indices are stored as decimal strings, which int.TryParse reads back.
        /// </summary>
        private static void TagSectorShape(MsPowerPoint.Shape sh, SummaryDiagramSectorGeom sector, string gid)
        {
            SummaryDiagramTags.SetOrAdd(sh, "EVNERIA_SUMMARY_ROOT", "1");
            SummaryDiagramTags.SetOrAdd(sh, "EVNERIA_SUMMARY_GID", gid);
            SummaryDiagramTags.SetOrAdd(sh, "EVNERIA_SUMMARY_LAYER", sector.LayerIndex.ToString());
            SummaryDiagramTags.SetOrAdd(sh, "EVNERIA_SUMMARY_SECTOR", sector.SectorIndex.ToString());
        }

        /// <summary>
        /// Each fill step has its own guard, so a host that rejects Visible, Solid or Transparency
        /// still gets the colour. A failure setting ForeColor.RGB ends the method quietly through
        /// the outer catch.
        /// </summary>
        private static void ApplyFill(MsPowerPoint.Shape shape, Drawing.Color color)
        {
            if (shape == null)
            {
                return;
            }

            int rgb = ColorToOleRgb(color);
            try
            {
                dynamic f = shape;
                try
                {
                    f.Fill.Visible = MsoTriStateTrue;
                }
                catch
                {
                }

                try
                {
                    f.Fill.Solid();
                }
                catch
                {
                }

                f.Fill.ForeColor.RGB = rgb;
                try
                {
                    f.Fill.Transparency = 0f;
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        private static void ApplyGapLine(MsPowerPoint.Shape shape, float gapPt)
        {
            try
            {
                dynamic ln = shape;
                // A gap of 0.01 pt or less hides the outline entirely instead of drawing a
                // hairline.
                if (gapPt <= 0.01f)
                {
                    ln.Line.Visible = MsoTriStateFalse;
                    return;
                }

                ln.Line.Visible = MsoTriStateTrue;
                // All three bytes are 0xFF, so this is white in OLE byte order as well; the white
                // outline of gap width visually separates neighbouring sectors. The weight is at
                // least 0.25 pt, so a 0.1 pt gap draws as 0.25.
                ln.Line.ForeColor.RGB = 0xFFFFFF;
                ln.Line.Weight = Math.Max(0.25f, gapPt);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Groups the generated shapes, names the group and gives it the same root and gid tags as
        /// its members, then selects it. When both grouping attempts fail, the shapes are left
        /// ungrouped and untouched.
        /// </summary>
        private static void TryGroupShapes(MsPowerPoint.Slide slide, List<MsPowerPoint.Shape> shapes, string gid)
        {
            if (shapes == null || shapes.Count < 2 || slide == null)
            {
                return;
            }

            MsPowerPoint.Shape grouped = null;
            try
            {
                // Z-order positions are read just before grouping, so they reflect the slide after
                // all sectors were added.
                object[] positions = new object[shapes.Count];
                for (int i = 0; i < shapes.Count; i++)
                {
                    positions[i] = shapes[i].ZOrderPosition;
                }

                // Grouping by position is tried first; if the host rejects position arrays, names are used,
                // though duplicate names could pick the wrong shapes.
                grouped = slide.Shapes.Range(positions).Group();
            }
            catch
            {
                try
                {
                    object[] names = new object[shapes.Count];
                    for (int i = 0; i < shapes.Count; i++)
                    {
                        names[i] = shapes[i].Name;
                    }

                    grouped = slide.Shapes.Range(names).Group();
                }
                catch
                {
                    return;
                }
            }

            if (grouped == null)
            {
                return;
            }

            try
            {
                grouped.Name = "综述图";
            }
            catch
            {
            }

            // The group gets no layer or sector tags, so the recolor walk opens it and reaches the
            // tagged members.
            SummaryDiagramTags.SetOrAdd(grouped, "EVNERIA_SUMMARY_ROOT", "1");
            SummaryDiagramTags.SetOrAdd(grouped, "EVNERIA_SUMMARY_GID", gid);
            try
            {
                dynamic gd = grouped;
                gd.Select();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Packs the colour as an OLE RGB value with red in the low byte; for example R=0x12,
        /// G=0x34, B=0x56 gives 0x563412. Alpha is dropped.
        /// </summary>
        private static int ColorToOleRgb(Drawing.Color c)
        {
            return c.R | (c.G << 8) | (c.B << 16);
        }

        /// <summary>
        /// Fallback order: the slide captured before the dialog if it still responds, then the
        /// slide in the current view, then slide 1 of the active presentation, otherwise null.
        /// </summary>
        private static MsPowerPoint.Slide TryResolveSlide(MsPowerPoint.Application app, MsPowerPoint.Slide captured)
        {
            if (IsSlideAlive(captured))
            {
                return captured;
            }

            try
            {
                MsPowerPoint.Slide ui = ShapePictureHelper.TryGetUiDocumentWindow(app)?.View?.Slide as MsPowerPoint.Slide;
                if (IsSlideAlive(ui))
                {
                    return ui;
                }
            }
            catch
            {
            }

            try
            {
                MsPowerPoint.Presentation pres = app.ActivePresentation;
                if (pres != null && pres.Slides.Count >= 1)
                {
                    return pres.Slides[1];
                }
            }
            catch
            {
            }

            return null;
        }

        private static bool IsSlideAlive(MsPowerPoint.Slide slide)
        {
            if (slide == null)
            {
                return false;
            }

            try
            {
                // Reading Shapes.Count works as a liveness probe: a slide that was deleted or
                // whose COM reference became invalid throws here.
                _ = slide.Shapes.Count;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts from a 960 × 540 pt default. The presentation's PageSetup size is preferred, with
        /// the slide master's size as a second source. A value of 10 pt or less on either side is
        /// rejected, so the previous value stays.
        /// </summary>
        private static void GetSlideSizePt(MsPowerPoint.Slide slide, out float slideW, out float slideH)
        {
            slideW = 960f;
            slideH = 540f;
            try
            {
                dynamic s = slide;
                float w = (float)s.Parent.PageSetup.SlideWidth;
                float h = (float)s.Parent.PageSetup.SlideHeight;
                if (w > 10f && h > 10f)
                {
                    slideW = w;
                    slideH = h;
                    return;
                }
            }
            catch
            {
            }

            try
            {
                float w = (float)slide.Master.Width;
                float h = (float)slide.Master.Height;
                if (w > 10f && h > 10f)
                {
                    slideW = w;
                    slideH = h;
                }
            }
            catch
            {
            }
        }

        private static void EnsureClosedPolygon(List<(float X, float Y)> pts)
        {
            if (pts == null || pts.Count < 3)
            {
                return;
            }

            (float X, float Y) first = pts[0];
            (float X, float Y) last = pts[pts.Count - 1];
            // Ends closer than 0.5 pt, summing the X and Y differences, count as already closed
            // and nothing is appended.
            if (Math.Abs(first.X - last.X) + Math.Abs(first.Y - last.Y) > 0.5f)
            {
                pts.Add(first);
            }
        }

        /// <summary>
        /// Each Id is read under its own try, so one unreadable shape does not empty the whole
        /// snapshot.
        /// </summary>
        private static HashSet<int> SnapshotShapeIds(MsPowerPoint.Slide slide)
        {
            HashSet<int> set = new HashSet<int>();
            if (slide == null)
            {
                return set;
            }

            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    try
                    {
                        set.Add(slide.Shapes[i].Id);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return set;
        }

        private static MsPowerPoint.Shape TryFindNewShape(MsPowerPoint.Slide slide, HashSet<int> beforeIds)
        {
            if (slide == null || beforeIds == null)
            {
                return null;
            }

            MsPowerPoint.Shape latest = null;
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    MsPowerPoint.Shape sh = slide.Shapes[i];
                    int id;
                    try
                    {
                        id = sh.Id;
                    }
                    catch
                    {
                        continue;
                    }

                    if (!beforeIds.Contains(id))
                    {
                        latest = sh;
                    }
                }
            }
            catch
            {
            }

            return latest;
        }

        /// <summary>
        /// Returns without deleting when PeekIsWpsProcess reports that host, so on that path the
        /// PNG stays in the temp folder. A delete that fails is ignored.
        /// </summary>
        private static void TryDeleteTempPicture(string path)
        {
            if (string.IsNullOrEmpty(path) || OfficeHostRuntime.PeekIsWpsProcess())
            {
                return;
            }

            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pairs a found shape with the layer and sector indices parsed from its tags, so
        /// recoloring does not need to read the tags a second time.
        /// </summary>
        private sealed class TaggedSector
        {
            internal TaggedSector(MsPowerPoint.Shape shape, int layerIndex, int sectorIndex)
            {
                Shape = shape;
                LayerIndex = layerIndex;
                SectorIndex = sectorIndex;
            }

            internal MsPowerPoint.Shape Shape { get; }

            internal int LayerIndex { get; }

            internal int SectorIndex { get; }
        }
    }
}
