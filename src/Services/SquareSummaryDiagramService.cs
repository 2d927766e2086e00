/*
 * Builds a square summary diagram on the current PowerPoint slide. Four solid blocks form a 2×2
 * grid centred on the slide, and a circle is cut from their shared centre. One or more four-sector
 * rings are then drawn inside that hole from the outside in, with white labels on the blocks and
 * on each ring sector. Options come from a plain-text key=value file, pass through a modal dialog,
 * and reach CreateOnSlide, which clones and normalizes them before any geometry is computed.
 * Blocks, labels and the final group share one generated tag value, and the pieces are grouped at
 * the end when requested. The boolean cut needs the application and a selection, so it tries
 * several lookups for the merged shape and keeps the plain block when all of them fail.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using EVNERIA.UI;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    /// <summary>
    /// 方格内含圆环组成的正方形总分图（PowerPoint 版）。
    /// 2×2 四个方格，中心以圆形布尔减去，再叠加多层分段圆环。
    /// 样式独立保存，不写入圆形总分图。
    /// </summary>
    internal static class SquareSummaryDiagramService
    {
        /// <summary>
        /// Integer arguments for the late-bound interop calls below: shape types for AddShape, text
        /// orientation for AddTextbox, tri-state values for Visible, the merge command for
        /// MergeShapes, the ZOrder command and paragraph alignment.
        /// </summary>
        private const int MsoRoundRect = 5;
        private const int MsoOval = 9;
        private const int MsoTextOrientationHorizontal = 1;
        private const int MsoTriStateFalse = 0;
        private const int MsoTriStateTrue = -1;
        private const int MsoMergeSubtract = 4;
        private const int MsoBringToFront = 0;
        private const int PpAlignCenter = 2;
        /// <summary>
        /// Tag name written on blocks, labels and the final group. Its value is the per-diagram id
        /// generated in CreateOnSlide.
        /// </summary>
        private const string TagGid = "EVNERIA_SQ_SUMMARY_GID";

        /// <summary>
        /// Options file under the user's roaming application-data folder, one key=value pair per
        /// line. LoadOrDefault reads it and Save rewrites it in full.
        /// </summary>
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALVOFEN-LORVARA", "square-summary-options.txt");

        #region 专用参数窗

        public static void RunWithDialog(PowerPointApp app)
        {
            // Needs an active window whose view shows a slide; otherwise it throws before any
            // dialog appears.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            // The dialog opens on the last saved options, or on defaults (possibly with an
            // inherited palette) when no file exists.
            SquareSummaryOptions draft = LoadOrDefault();
            using (SquareSummaryOptionsForm form = new SquareSummaryOptionsForm(draft))
            {
                // Cancelling, or closing without confirmed options, leaves both the file and the
                // slide untouched.
                if (OfficeModalHelper.ShowDialog(form, null) != DialogResult.OK || form.ConfirmedOptions == null)
                {
                    return;
                }

                draft = form.ConfirmedOptions;
                // Saving happens before drawing, so the chosen options persist even if
                // CreateOnSlide then throws, for example because the blocks are too small.
                Save(draft);
                CreateOnSlide((Slide)app.ActiveWindow.View.Slide, draft, app);
            }
        }

        #endregion

        #region 生成

        /// <summary>
        /// Overload without an app: the app is looked up from the slide, and when that lookup fails
        /// the blocks are drawn without the centre subtraction.
        /// </summary>
        public static void CreateOnSlide(Slide slide, SquareSummaryOptions options)
        {
            CreateOnSlide(slide, options, TryGetApp(slide));
        }

        public static void CreateOnSlide(Slide slide, SquareSummaryOptions options, PowerPointApp app)
        {
            if (slide == null)
            {
                throw new ArgumentNullException(nameof(slide));
            }

            // Works on a normalized clone, so the caller's options object is not modified by this
            // method. A null argument means default options.
            options = (options ?? new SquareSummaryOptions()).Clone();
            options.Normalize();

            float slideW;
            float slideH;
            try
            {
                // Slide size comes from the owning presentation. When the parent is not a
                // Presentation or reading the size fails, 720×540 pt is used, and the diagram is
                // centred on that midpoint.
                Presentation pre = slide.Parent as Presentation;
                slideW = pre?.PageSetup.SlideWidth ?? 720f;
                slideH = pre?.PageSetup.SlideHeight ?? 540f;
            }
            catch
            {
                slideW = 720f;
                slideH = 540f;
            }

            float centerX = slideW * 0.5f;
            float centerY = slideH * 0.5f;
            float overallLeft = centerX - options.WidthPt * 0.5f;
            float overallTop = centerY - options.HeightPt * 0.5f;

            // Each block gets half of what remains after one spacing gap. Example: a 720×540 slide
            // with WidthPt 400, HeightPt 300 and SpacingPt 20 gives 190×140 blocks and an overall
            // top-left of (160,120).
            float blockW = (options.WidthPt - options.SpacingPt) * 0.5f;
            float blockH = (options.HeightPt - options.SpacingPt) * 0.5f;
            // Blocks under 20 pt on either side abort the call before any shape is added, so
            // nothing partial is left on the slide.
            if (blockW < 20 || blockH < 20)
            {
                throw new InvalidOperationException("整体尺寸过小，请增大宽高或减小间距。");
            }

            // Block colours are resolved with the last ring layer's index (0 when RingLayers is 0
            // or less). They are packed as Office RGB with red in the low byte, so
            // Color(0,128,255) becomes 0 + 32768 + 16711680 = 16744448.
            int[] sectorOleRgb = new int[4];
            for (int i = 0; i < 4; i++)
            {
                Color c = options.ResolveSectorColor(i, Math.Max(0, options.RingLayers - 1));
                sectorOleRgb[i] = c.R | (c.G << 8) | (c.B << 16);
            }

            // Per-diagram id: SQ followed by the first 8 hex digits of a new GUID. Every group tag
            // written in this call uses it as its value.
            string gid = "SQ" + Guid.NewGuid().ToString("N").Substring(0, 8);
            List<PowerPointShape> groupShapes = new List<PowerPointShape>();

            (float Left, float Top)[] rectPos =
            {
                (overallLeft, overallTop),
                (overallLeft + blockW + options.SpacingPt, overallTop),
                (overallLeft, overallTop + blockH + options.SpacingPt),
                (overallLeft + blockW + options.SpacingPt, overallTop + blockH + options.SpacingPt)
            };

            // The hole cut into the blocks has radius cutSize, which is larger than the outer ring
            // radius cutR by rectCornerPt, leaving a margin between the outermost ring and the
            // blocks. Example: CenterSizePt 200 and SpacingPt 20 give cutR 100, a margin of max(8,
            // 15) = 15, and a hole radius of 115.
            float cutR = options.CenterSizePt * 0.5f;
            float rectCornerPt = Math.Max(8f, options.SpacingPt * 0.75f);
            float cutSize = cutR + rectCornerPt;

            dynamic dSlide = slide;
            // rawRects keeps the shapes as first added. rects starts identical, and each entry is
            // replaced by its merged shape when subtraction succeeds; otherwise the plain block
            // stays in place.
            var rects = new List<PowerPointShape>(4);
            var rawRects = new List<PowerPointShape>(4);
            for (int i = 0; i < 4; i++)
            {
                var pos = rectPos[i];
                // dSlide is dynamic, so the integer shape type is passed without converting it to
                // the Office enum.
                PowerPointShape sh = dSlide.Shapes.AddShape(
                    MsoRoundRect, pos.Left, pos.Top, blockW, blockH);
                try
                {
                    // CornerRadiusPt 控制方格圆角
                    float minSide = Math.Min(blockW, blockH);
                    // The first adjustment is set to the corner radius as a fraction of the
                    // shorter side, capped at 0.5; CornerRadiusPt 14 on a 140 pt side gives 0.1. A
                    // radius of zero or less leaves the adjustment AddShape produced.
                    if (minSide > 1f && options.CornerRadiusPt > 0f)
                    {
                        dynamic adj = sh.Adjustments;
                        adj[1] = Math.Max(0f, Math.Min(0.5f, options.CornerRadiusPt / minSide));
                    }
                }
                catch { }

                // Colour, no outline, the name SqBlock_1 to SqBlock_4 and the group tag are set
                // before subtraction, and the merged shape receives them again afterwards.
                StyleFilledShape(
                    sh,
                    sectorOleRgb[i],
                    gid,
                    "SqBlock_" + (i + 1));
                rawRects.Add(sh);
                rects.Add(sh);
            }

            // Subtraction starts only after all four blocks exist. Each block gets its own cutter,
            // selection and merge, so a failure affects only that block.
            for (int i = 0; i < rawRects.Count; i++)
            {
                PowerPointShape merged = TrySubtractCenterCircle(
                    app, slide, rawRects[i], centerX, centerY, cutSize,
                    sectorOleRgb[i], gid, "SqBlock_" + (i + 1));
                if (merged != null)
                {
                    rects[i] = merged;
                }
            }

            // groupShapes collects blocks and their labels first, then rings and ring labels, in
            // creation order. TryGroup later groups them by name.
            for (int i = 0; i < rects.Count; i++)
            {
                var sh = rects[i];
                groupShapes.Add(sh);
                var pos = rectPos[i];
                // Block label box: inset 8 pt from the left, starting 35% down the block, 30% of
                // the block height tall, with a minimum size of 40×24 pt. A 190×140 block gives a
                // 174×42 box at (left+8, top+49).
                PowerPointShape blockText = TryAddCenteredText(slide,
                    pos.Left + 8f, pos.Top + blockH * 0.35f, Math.Max(40f, blockW - 16f), Math.Max(24f, blockH * 0.3f),
                    options.BlockText, 16f, 0xFFFFFF);
                if (blockText != null)
                {
                    TagGidOn(blockText, gid);
                    groupShapes.Add(blockText);
                }
            }

            // Called before options.Layers is indexed by layer number in the loop below.
            options.EnsureLayers();
            // The first ring's outer radius is cutR, not the larger hole radius. Each later ring
            // starts below the previous ring's inner radius.
            float ringOuterR = cutR;
            float? innerStep1 = null;
            // 自外向内逐层生成圆环
            for (int layerIdx = 0; layerIdx < options.RingLayers; layerIdx++)
            {
                SquareSummaryLayerOptions layer = options.Layers[layerIdx];
                float outer = ringOuterR;
                // Stops adding layers once the remaining radius is under 12 pt, so fewer rings
                // than RingLayers may be drawn.
                if (outer < 12f)
                {
                    break;
                }

                // Thickness is the base RingThicknessPt scaled by the layer's percentage, then
                // clamped between 6 pt and 42% of the outer radius. Example: outer 100, base 30
                // and 100% give thickness 30, inner 70 and midline 85; a second layer with outer
                // 64 clamps to 26.88, giving inner 37.12.
                float ringT = options.RingThicknessPt * (layer.ThicknessPct / 100f);
                ringT = Math.Max(6f, Math.Min(ringT, outer * 0.42f));
                float innerR = Math.Max(3f, outer - ringT);
                float avgR = (innerR + outer) * 0.5f;
                // The midline radius of the first drawn layer becomes the reference for scaling
                // the gap width of every later layer.
                if (innerStep1 == null)
                {
                    innerStep1 = avgR;
                }

                // Gap width scales with the midline radius, and since arc length is proportional
                // to radius, the angular gap stays the same. A midline of 50.56 against the
                // reference 85 gives 59.5% of GapWidthPt.
                float gapNow = options.GapWidthPt;
                if (innerStep1.Value > 1f)
                {
                    gapNow = options.GapWidthPt * (avgR / innerStep1.Value);
                }

                // The ring is described by its outer diameter plus the hole as a percentage of it:
                // inner 70 over outer 100 gives 70.
                float holePct = (innerR / outer) * 100f;
                float diameterPt = outer * 2f;

                int[] layerRing = new int[4];
                for (int s = 0; s < 4; s++)
                {
                    Color rc = options.ResolveSectorColor(s, layerIdx);
                    layerRing[s] = rc.R | (rc.G << 8) | (rc.B << 16);
                }

                // DiameterCm converts points to centimetres (72 pt and 2.54 cm per inch), so 200
                // pt becomes about 7.06 cm, with a floor of 1 cm. The corner radius is 55% of the
                // ring thickness, with a 4 pt minimum.
                var ringOpt = new RingArrowOptions
                {
                    Divisions = 4,
                    DiameterCm = Math.Max(1f, diameterPt * 2.54f / 72f),
                    CenterHolePct = holePct,
                    GapWidthPt = gapNow,
                    RotationDeg = options.RotationDeg + layer.AngleOffsetDeg,
                    RoundedCorners = options.RoundedRingCaps,
                    CornerRadiusPt = Math.Max(4f, ringT * 0.55f),
                    // 圆环不单独组合，由整体统一组合
                    GroupResult = false,
                    FillRgb = layerRing[0]
                };
                ringOpt.Normalize();

                // The ring service receives the centre, the outer diameter in points, the options
                // and the four per-sector colours of this layer, and returns the shapes it
                // created.
                List<PowerPointShape> ringShapes = RingArrowService.CreateAt(
                    slide, centerX, centerY, diameterPt, ringOpt, layerRing);
                // 圆环遮挡方格：圆环置于最上层
                foreach (var rs in ringShapes)
                {
                    try
                    {
                        dynamic drs = rs;
                        drs.ZOrder(MsoBringToFront);
                    }
                    catch { }
                }

                // Ring shapes join the group list but receive no group tag themselves; only the
                // final group carries it.
                groupShapes.AddRange(ringShapes);

                // Labels come from this layer's own text list, padded to four entries with
                // placeholder text.
                string[] ringTexts = SplitTexts(layer.RingTexts, 4);
                for (int s = 0; s < Math.Min(ringShapes.Count, 4); s++)
                {
                    float withRing = options.RotationDeg + layer.AngleOffsetDeg;
                    // Each label sits in the middle of its quarter on the ring's midline radius.
                    // With rotation 0 and offset 0, the four angles are 45, 135, 225 and 315
                    // degrees.
                    float angle = withRing + ((s + 0.5f) * 90f);
                    float ringMidR = avgR;
                    float lx;
                    float ly;
                    SummaryDiagramGeometry.PolarFromClockwiseTop(
                        centerX, centerY, ringMidR, angle, out lx, out ly);
                    // Label box and font grow with ring thickness, with the font kept between 9
                    // and 16 pt. A thickness of 30 gives a 66×21 pt box and 12.6 pt text.
                    float tw = Math.Max(36f, ringT * 2.2f);
                    float th = Math.Max(18f, ringT * 0.7f);
                    // Labels are added after the rings were brought to the front, so they sit
                    // above them.
                    PowerPointShape ringText = TryAddCenteredText(slide,
                        lx - tw * 0.5f, ly - th * 0.5f, tw, th,
                        ringTexts[s], Math.Max(9f, Math.Min(16f, ringT * 0.42f)), 0xFFFFFF);
                    if (ringText != null)
                    {
                        TagGidOn(ringText, gid);
                        groupShapes.Add(ringText);
                    }
                }

                // The next layer's outer radius leaves RingLayerGapPt between rings. It can fall
                // below 12 pt and end the loop.
                ringOuterR = innerR - options.RingLayerGapPt;
            }


            // Grouping needs at least two shapes; when it fails, the pieces stay on the slide
            // ungrouped.
            if (options.GroupResult && groupShapes.Count >= 2)
            {
                TryGroup(slide, groupShapes, gid);
            }
        }


        /// <summary>
        /// Subtracts a centre circle from one block with MergeShapes and returns the resulting
        /// shape, or null so the caller keeps the original block. Steps: activate the window,
        /// snapshot the existing shape ids, add the cutter, select both shapes, merge, then try up
        /// to four lookups for the result.
        /// </summary>
        private static PowerPointShape TrySubtractCenterCircle(
            PowerPointApp app, Slide slide, PowerPointShape rect,
            float cx, float cy, float cutR,
            int fillOleRgb, string gid, string name)
        {
            // Without an app the selection and merge cannot be driven, so no subtraction is
            // attempted.
            if (slide == null || rect == null || app == null)
            {
                return null;
            }

            PowerPointShape cutter = null;
            try
            {
                PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);
                // Ids present before the cutter is added; any shape new after the merge becomes a
                // result candidate.
                HashSet<int> beforeIds = SnapshotIds(slide);

                dynamic dSlide = slide;
                cutter = (PowerPointShape)dSlide.Shapes.AddShape(
                    MsoOval, cx - cutR, cy - cutR, cutR * 2f, cutR * 2f);
                // The cutter gets a random suffix to keep its name distinct from others on the
                // slide.
                cutter.Name = "SqCut_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                PrepareFilled(cutter);
                PrepareFilled(rect);

                // 先选中方格+圆，再布尔运算：MergeShapes(4, rect)
                var range = slide.Shapes.Range(new object[] { rect.ZOrderPosition, cutter.ZOrderPosition });
                // Selection failures are ignored, and the merge below is still called on the
                // range.
                TrySelectRange(app, range);
                Thread.Sleep(30);

                object raw = null;
                try
                {
                    dynamic drange = range;
                    // rect is passed as the primary shape of the merge, so the result takes its
                    // formatting.
                    raw = (object)drange.MergeShapes(MsoMergeSubtract, rect);
                }
                catch
                {
                    // 合并失败时保留未布尔的纯色方格
                    SafeDelete(cutter);
                    return null;
                }

                Thread.Sleep(20);

                // The merge result may come back as a shape, as a range or as nothing usable. Each
                // lookup below runs only when the previous one has not found a shape still on the
                // slide.
                PowerPointShape merged = UnwrapShape(raw);
                if (!ShapeAlive(slide, merged))
                {
                    merged = PowerPointFocusHelper.TryReadSingleSelectedShape(app);
                }

                if (!ShapeAlive(slide, merged))
                {
                    // Takes the first shape whose id was not in the snapshot, in the slide's index
                    // order.
                    var added = CollectNewShapes(slide, beforeIds);
                    merged = added.Count > 0 ? added[0] : null;
                }

                if (!ShapeAlive(slide, merged))
                {
                    // Last lookup, given both the original block and the cutter.
                    merged = ShapeMergeHostHelper.TryResolveInPlace(slide, rect, cutter);
                }

                if (!ShapeAlive(slide, merged))
                {
                    return null;
                }

                try
                {
                    // Name, solid colour and no outline are applied again to the merged shape.
                    // Failures here are ignored, and the shape is still tagged and returned.
                    merged.Name = name;
                    dynamic dm = merged;
                    dm.Fill.Visible = MsoTriStateTrue;
                    dm.Fill.Solid();
                    dm.Fill.ForeColor.RGB = fillOleRgb;
                    dm.Line.Visible = MsoTriStateFalse;
                }
                catch { }

                TagGidOn(merged, gid);
                return merged;
            }
            catch
            {
                // Any other failure deletes the cutter, if one was created, and reports no result.
                SafeDelete(cutter);
                return null;
            }
        }

        /// <summary>
        /// Makes the fill visible and solid and hides the outline, leaving the colour as it is;
        /// errors are ignored.
        /// </summary>
        private static void PrepareFilled(PowerPointShape sh)
        {
            try
            {
                dynamic d = sh;
                d.Fill.Visible = MsoTriStateTrue;
                d.Fill.Solid();
                d.Line.Visible = MsoTriStateFalse;
            }
            catch { }
        }

        /// <summary>
        /// Selects the range; on failure it activates the application and retries once, ignoring a
        /// second failure.
        /// </summary>
        private static void TrySelectRange(PowerPointApp app, ShapeRange range)
        {
            try
            {
                dynamic dr = range;
                dr.Select();
            }
            catch
            {
                try
                {
                    PowerPointFocusHelper.TryActivateApplication(app);
                    dynamic dr = range;
                    dr.Select();
                }
                catch { }
            }
        }

        /// <summary>
        /// Ids of all current shapes. Ids reported as 0 by TryId are skipped, and a failure midway
        /// returns the ids gathered so far.
        /// </summary>
        private static HashSet<int> SnapshotIds(Slide slide)
        {
            var set = new HashSet<int>();
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    int id = TryId(slide.Shapes[i]);
                    if (id != 0)
                    {
                        set.Add(id);
                    }
                }
            }
            catch { }

            return set;
        }

        /// <summary>
        /// Shapes whose ids are missing from before. A null before treats every shape with a
        /// readable id as new.
        /// </summary>
        private static List<PowerPointShape> CollectNewShapes(Slide slide, HashSet<int> before)
        {
            var list = new List<PowerPointShape>();
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    PowerPointShape sh = slide.Shapes[i];
                    int id = TryId(sh);
                    if (id != 0 && (before == null || !before.Contains(id)))
                    {
                        list.Add(sh);
                    }
                }
            }
            catch { }

            return list;
        }

        /// <summary>
        /// Returns 0 for a null shape or an unreadable id; callers treat 0 as having no id.
        /// </summary>
        private static int TryId(PowerPointShape sh)
        {
            try
            {
                return sh?.Id ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A ShapeRange yields its first item (1-based index); anything else gives null.
        /// </summary>
        private static PowerPointShape UnwrapShape(object raw)
        {
            PowerPointShape direct = raw as PowerPointShape;
            if (direct != null)
            {
                return direct;
            }

            try
            {
                ShapeRange range = raw as ShapeRange;
                if (range != null && range.Count >= 1)
                {
                    return range[1];
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// True only when a shape with the same id is found in the slide's collection. Any error
        /// while reading ids counts as not alive.
        /// </summary>
        private static bool ShapeAlive(Slide slide, PowerPointShape sh)
        {
            if (sh == null || slide == null)
            {
                return false;
            }

            try
            {
                int id = sh.Id;
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    if (slide.Shapes[i].Id == id)
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Deletes without letting errors escape; null is ignored.
        /// </summary>
        private static void SafeDelete(PowerPointShape sh)
        {
            if (sh == null)
            {
                return;
            }

            try
            {
                sh.Delete();
            }
            catch { }
        }

        /// <summary>
        /// Tries the slide's Application first, then the parent presentation's; returns null when
        /// both fail.
        /// </summary>
        private static PowerPointApp TryGetApp(Slide slide)
        {
            try
            {
                return slide.Application;
            }
            catch { }

            try
            {
                return (slide.Parent as Presentation)?.Application;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Splits on ASCII and full-width semicolons, '|' and newline into exactly count entries.
        /// Blank or missing entries become ADD TEXT and extra entries are dropped. Example: A;B||D
        /// gives A, B, ADD TEXT, D.
        /// </summary>
        private static string[] SplitTexts(string raw, int count)
        {
            string[] parts = (raw ?? string.Empty).Split(new[] { ';', '；', '|', '\n' }, StringSplitOptions.None);
            string[] result = new string[count];
            for (int i = 0; i < count; i++)
            {
                string v = i < parts.Length ? parts[i].Trim() : string.Empty;
                result[i] = string.IsNullOrEmpty(v) ? "ADD TEXT" : v;
            }

            return result;
        }

        /// <summary>以纯色填充形状、去掉边框并打上分组标记。</summary>
        private static void StyleFilledShape(PowerPointShape sh, int oleRgb, string gid, string name)
        {
            // The name is set first, so if setting it throws, the fill, line and tag steps are
            // skipped too.
            try
            {
                sh.Name = name;
                dynamic d = sh;
                d.Fill.Visible = -1;
                d.Fill.Solid();
                d.Fill.ForeColor.RGB = oleRgb;
                d.Line.Visible = 0;
                TagGidOn(sh, gid);
            }
            catch { }
        }

        /// <summary>
        /// Adds a transparent, borderless, word-wrapped textbox with bold, centred text. Returns
        /// null when any step before the vertical anchor fails; a failure of the anchor step alone
        /// is ignored.
        /// </summary>
        private static PowerPointShape TryAddCenteredText(
            Slide slide, float left, float top, float width, float height,
            string text, float fontPt, int fontOleRgb)
        {
            try
            {
                dynamic d2 = slide;
                PowerPointShape tb = d2.Shapes.AddTextbox(MsoTextOrientationHorizontal, left, top, width, height);
                dynamic dtb = tb;
                dtb.Fill.Visible = 0;
                dtb.Line.Visible = 0;
                dtb.TextFrame.WordWrap = -1;
                dtb.TextFrame.TextRange.Text = text ?? string.Empty;
                dtb.TextFrame.TextRange.Font.Size = fontPt;
                dtb.TextFrame.TextRange.Font.Bold = -1;
                dtb.TextFrame.TextRange.Font.Color.RGB = fontOleRgb;
                dtb.TextFrame.TextRange.ParagraphFormat.Alignment = PpAlignCenter;
                try
                {
                    dtb.TextFrame.VerticalAnchor = 3;
                }
                catch { }
                return tb;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Failures are ignored, so the caller still uses a shape even if it ends up untagged.
        /// </summary>
        private static void TagGidOn(PowerPointShape sh, string gid)
        {
            try
            {
                sh.Tags.Add(TagGid, gid);
            }
            catch { }
        }

        /// <summary>
        /// Builds a range from the shapes' names, groups it and tags the group with gid. Any
        /// failure leaves the shapes ungrouped.
        /// </summary>
        private static void TryGroup(Slide slide, List<PowerPointShape> shapes, string gid)
        {
            try
            {
                object[] names = new object[shapes.Count];
                for (int i = 0; i < shapes.Count; i++)
                {
                    names[i] = shapes[i].Name;
                }

                dynamic dSlide = slide;
                dynamic range = dSlide.Shapes.Range(names);
                PowerPointShape grp = range.Group();
                try
                {
                    grp.Tags.Add(TagGid, gid);
                }
                catch { }
            }
            catch { }
        }
        #endregion

        #region 持久化

        /// <summary>
        /// Starts from defaults and overrides each recognised key. Keys compare case-insensitively,
        /// a value that fails to parse keeps the default, and unknown keys are ignored.
        /// </summary>
        private static SquareSummaryOptions LoadOrDefault()
        {
            var opt = new SquareSummaryOptions();
            // Records whether the file contains a CustomPaletteHex key at all, even an empty one;
            // this decides palette inheritance below.
            bool hasCustomPaletteKey = false;

            try
            {
                if (File.Exists(StorePath))
                {
                    foreach (string rawLine in File.ReadAllLines(StorePath))
                    {
                        string line = rawLine?.Trim();
                        if (string.IsNullOrEmpty(line) || line.IndexOf('=') < 0)
                        {
                            continue;
                        }

                        // Splits on the first '=' only, so values may themselves contain '='.
                        // Lines are trimmed first, so text values lose leading and trailing
                        // spaces.
                        string[] kv = line.Split(new[] { '=' }, 2);
                        string key = kv[0].Trim();
                        string val = kv[1].Trim();

                        float number;
                        if (key.Equals("WidthPt", StringComparison.OrdinalIgnoreCase)
                            && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        {
                            opt.WidthPt = number;
                        }
                        else if (key.Equals("HeightPt", StringComparison.OrdinalIgnoreCase)
                            && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        {
                            opt.HeightPt = number;
                        }
                        else if (key.Equals("SpacingPt", StringComparison.OrdinalIgnoreCase)
                            && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        {
                            opt.SpacingPt = number;
                        }
                        else if (key.Equals("CornerRadiusPt", StringComparison.OrdinalIgnoreCase)
                            && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        {
                            opt.CornerRadiusPt = number;
                        }
                        else if (key.Equals("CenterSizePt", StringComparison.OrdinalIgnoreCase)
                            && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        {
                            opt.CenterSizePt = number;
                        }
                        else if (key.Equals("RingThicknessPt", StringComparison.OrdinalIgnoreCase)
                            && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        {
                            opt.RingThicknessPt = number;
                        }
                        else if (key.Equals("GapWidthPt", StringComparison.OrdinalIgnoreCase)
                            && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        {
                            opt.GapWidthPt = number;
                        }
                        else if (key.Equals("RotationDeg", StringComparison.OrdinalIgnoreCase)
                            && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        {
                            opt.RotationDeg = number;
                        }
                        else if (key.Equals("RoundedRingCaps", StringComparison.OrdinalIgnoreCase)
                            && bool.TryParse(val, out bool rc))
                        {
                            opt.RoundedRingCaps = rc;
                        }
                        else if (key.Equals("RingLayers", StringComparison.OrdinalIgnoreCase)
                            && int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rl))
                        {
                            opt.RingLayers = rl;
                        }
                        else if (key.Equals("RingLayerGapPt", StringComparison.OrdinalIgnoreCase)
                            && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        {
                            opt.RingLayerGapPt = number;
                        }
                        else if (key.Equals("GroupResult", StringComparison.OrdinalIgnoreCase)
                            && bool.TryParse(val, out bool gr))
                        {
                            opt.GroupResult = gr;
                        }
                        else if (key.Equals("ColorScheme", StringComparison.OrdinalIgnoreCase)
                            && int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cs)
                            && Enum.IsDefined(typeof(SummaryDiagramColorScheme), cs))
                        {
                            opt.ColorScheme = (SummaryDiagramColorScheme)cs;
                        }
                        else if (key.Equals("CustomPaletteHex", StringComparison.OrdinalIgnoreCase))
                        {
                            hasCustomPaletteKey = true;
                            // A blank value clears the palette; otherwise the value is split into
                            // comma-separated entries, with empty entries dropped.
                            opt.CustomPaletteHex = string.IsNullOrWhiteSpace(val)
                                ? null
                                : new List<string>(val.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                        }
                        else if (key.Equals("BlockText", StringComparison.OrdinalIgnoreCase))
                        {
                            opt.BlockText = val;
                        }
                        else if (key.Equals("RingTexts", StringComparison.OrdinalIgnoreCase))
                        {
                            opt.RingTexts = val;
                        }
                        else if (key.StartsWith("Layer", StringComparison.OrdinalIgnoreCase))
                        {
                            // Keys starting with Layer that matched nothing above go to the
                            // per-layer parser.
                            ParseLayerStoreKey(key, val, opt);
                        }
                    }
                }
            }
            catch
            {
            }

            // Normalize runs on whatever was read; a read error midway keeps the values read up to
            // that point.
            opt.Normalize();
            // Save always writes the CustomPaletteHex key, so inheritance from the circular
            // diagram happens only while the file is absent or lacks that key.
            if (!hasCustomPaletteKey)
            {
                TryInheritCircularCustomPalette(opt);
            }

            return opt;
        }

        /// <summary>仅更新配色方案并保存。</summary>
        internal static void SavePaletteOnly(SummaryDiagramColorScheme scheme, IList<string> customHex)
        {
            // Reloads the current options so that only the scheme and palette change. A null list
            // clears the custom palette.
            SquareSummaryOptions o = LoadOrDefault();
            o.ColorScheme = scheme;
            o.CustomPaletteHex = customHex != null
                ? new List<string>(customHex)
                : null;
            o.Normalize();
            Save(o);
        }

        /// <summary>方形文件无自定义色表时，继承圆形总分图的自定义配色。</summary>
        private static void TryInheritCircularCustomPalette(SquareSummaryOptions opt)
        {
            // Skipped when the square options already have a custom palette.
            if (opt == null || opt.HasCustomPalette)
            {
                return;
            }

            try
            {
                SummaryDiagramOptions circular = SummaryDiagramStyleStore.LoadOrDefault();
                if (circular == null || !circular.HasCustomPalette)
                {
                    return;
                }

                // The list and the scheme are copied together, so the square diagram takes both
                // from the circular diagram's settings.
                opt.CustomPaletteHex = new List<string>(circular.CustomPaletteHex);
                opt.ColorScheme = circular.ColorScheme;
                opt.NormalizeCustomPalette();
            }
            catch
            {
            }
        }

        private static void ParseLayerStoreKey(string key, string val, SquareSummaryOptions opt)
        {
            if (opt.Layers == null)
            {
                opt.Layers = new List<SquareSummaryLayerOptions>();
            }

            // Shortest usable key is Layer plus one digit plus a suffix. Example: Layer1Angle
            // gives rest 1Angle, index 1 and suffix Angle.
            if (key.Length < 7)
            {
                return;
            }

            string rest = key.Substring(5);
            int i = 0;
            for (; i < rest.Length && char.IsDigit(rest[i]); i++)
            {
            }

            // Only layer indices 0 to 2 are accepted; keys with other indices are ignored.
            if (i == 0
                || !int.TryParse(rest.Substring(0, i), NumberStyles.Integer, CultureInfo.InvariantCulture, out int layerIdx)
                || layerIdx < 0
                || layerIdx > 2)
            {
                return;
            }

            // Pads Layers with default entries up to the index, so Layer2Thick alone creates three
            // entries.
            while (opt.Layers.Count <= layerIdx)
            {
                opt.Layers.Add(new SquareSummaryLayerOptions());
            }

            string suffix = rest.Substring(i);
            // Unknown suffixes and unparsable values leave the layer entry at its defaults.
            if (suffix.Equals("Thick", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int th))
            {
                opt.Layers[layerIdx].ThicknessPct = th;
            }
            else if (suffix.Equals("Angle", StringComparison.OrdinalIgnoreCase)
                     && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float ang))
            {
                opt.Layers[layerIdx].AngleOffsetDeg = ang;
            }
            else if (suffix.Equals("Texts", StringComparison.OrdinalIgnoreCase))
            {
                opt.Layers[layerIdx].RingTexts = val;
            }
        }

        private static void Save(SquareSummaryOptions opt)
        {
            try
            {
                // Creates the folder on the first save.
                string dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Runs before writing, so one Layer{n}Thick, Layer{n}Angle and Layer{n}Texts line
                // is written for each entry in Layers.
                opt.EnsureLayers();
                // Floats are written with at most two decimals in invariant culture, so 12.345
                // becomes 12.35 and 400 stays 400. Booleans are written as True or False and the
                // colour scheme as its integer, matching what LoadOrDefault parses.
                var lines = new List<string>
                {
                    "WidthPt=" + opt.WidthPt.ToString("0.##", CultureInfo.InvariantCulture),
                    "HeightPt=" + opt.HeightPt.ToString("0.##", CultureInfo.InvariantCulture),
                    "SpacingPt=" + opt.SpacingPt.ToString("0.##", CultureInfo.InvariantCulture),
                    "CornerRadiusPt=" + opt.CornerRadiusPt.ToString("0.##", CultureInfo.InvariantCulture),
                    "CenterSizePt=" + opt.CenterSizePt.ToString("0.##", CultureInfo.InvariantCulture),
                    "RingThicknessPt=" + opt.RingThicknessPt.ToString("0.##", CultureInfo.InvariantCulture),
                    "GapWidthPt=" + opt.GapWidthPt.ToString("0.##", CultureInfo.InvariantCulture),
                    "RotationDeg=" + opt.RotationDeg.ToString("0.##", CultureInfo.InvariantCulture),
                    "RoundedRingCaps=" + opt.RoundedRingCaps.ToString(CultureInfo.InvariantCulture),
                    "RingLayers=" + opt.RingLayers.ToString(CultureInfo.InvariantCulture),
                    "RingLayerGapPt=" + opt.RingLayerGapPt.ToString("0.##", CultureInfo.InvariantCulture),
                    "GroupResult=" + opt.GroupResult.ToString(CultureInfo.InvariantCulture),
                    "ColorScheme=" + ((int)opt.ColorScheme).ToString(CultureInfo.InvariantCulture),
                    "CustomPaletteHex=" + (opt.HasCustomPalette ? string.Join(",", opt.CustomPaletteHex) : string.Empty),
                    "BlockText=" + (opt.BlockText ?? string.Empty),
                    "RingTexts=" + (opt.RingTexts ?? string.Empty)
                };

                for (int li = 0; li < opt.Layers.Count; li++)
                {
                    var layer = opt.Layers[li];
                    lines.Add("Layer" + li + "Thick=" + layer.ThicknessPct.ToString(CultureInfo.InvariantCulture));
                    lines.Add("Layer" + li + "Angle=" + layer.AngleOffsetDeg.ToString("0.##", CultureInfo.InvariantCulture));
                    lines.Add("Layer" + li + "Texts=" + (layer.RingTexts ?? string.Empty));
                }

                // Replaces the whole file. Any failure is swallowed, so the caller gets no signal
                // when the options were not stored.
                File.WriteAllLines(StorePath, lines);
            }
            catch
            {
            }
        }
        #endregion
    }
}
