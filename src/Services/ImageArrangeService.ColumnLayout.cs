/*
 * Lays out slide pictures by taking the current positions and sizes of the target shapes, working
 * out a rectangle for each one, and writing all the rectangles back in one pass. The two Arrange
 * overloads pick the target pictures and either pass them to ContentFrameArrangeService or run
 * ArrangeCore. The two ArrangeConfirmed methods instead follow an ArrangeStructurePlan that has
 * already been confirmed: rows of figures, or stacked bands with side or centre pillars. Both
 * confirmed methods take the group's top-left corner from the snapshots, so the group stays
 * anchored there. Both then run the same steps in the same order: snapshot the inset boxes, apply
 * the plan, optionally fit to a maximum width, move the insets to follow, and resync the scale
 * bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ImageArrangeService
    {
        /// <summary>
        /// Uses 72 points per inch divided by 2.54 cm per inch, so 2 cm gives about 56.69 pt.
        /// </summary>
        public static double CmToPoints(double cm) => cm * 28.346456693;

        /// <summary>
        /// Picks the total row width in centimetres from the first of these that is above 0.01:
        /// MaxGroupWidthCm, then ImageWidthCm, then a fixed 18. For example, MaxGroupWidthCm 0 and
        /// ImageWidthCm 12 give 12. A null options object also gives 18.
        /// </summary>
        internal static double ResolvePositionRowTargetWidthCm(ArrangeOptions options)
        {
            if (options == null)
                return 18;

            // The 0.01 threshold treats zero, negative and near-zero widths as unset, so they fall
            // through to the next choice.
            if (options.MaxGroupWidthCm > 0.01)
                return options.MaxGroupWidthCm;

            if (options.ImageWidthCm > 0.01)
                return options.ImageWidthCm;

            return 18;
        }

        public static void Arrange(Application app, ArrangeOptions options)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            // The exclude flag is passed to the collector and then applied again here with
            // IsArrangeTargetPicture, so only shapes that pass that test reach the layout.
            List<Shape> targets = ShapePictureHelper.CollectTargetPictures(
                app,
                options.ExcludeNonPictureShapes);
            if (options.ExcludeNonPictureShapes)
                targets = targets.Where(ShapePictureHelper.IsArrangeTargetPicture).ToList();
            if (targets.Count == 0)
            {
                throw new InvalidOperationException(
                    "未找到可排版的图片。请先选中图片，或确保当前幻灯片包含图片。");
            }

            // The content-frame mode hands the collected targets to a separate service and never
            // reaches ArrangeCore.
            if (options.ArrangeMode == PictureArrangeMode.ContentFrameBorderAlign)
            {
                ContentFrameArrangeService.Arrange(app, options, targets);
                return;
            }

            ArrangeCore(app, options, targets);
        }

        public static void Arrange(Application app, ArrangeOptions options, IReadOnlyList<Shape> shapes)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");

            // A null list is treated as empty and null entries are dropped, so this path ends in
            // the "no pictures" exception rather than a null dereference.
            List<Shape> targets = (shapes ?? Array.Empty<Shape>())
                .Where(s => s != null)
                .ToList();
            if (options?.ExcludeNonPictureShapes == true)
                targets = targets.Where(ShapePictureHelper.IsArrangeTargetPicture).ToList();
            if (targets.Count == 0)
                throw new InvalidOperationException("未找到可排版的图片。");

            if (options?.ArrangeMode == PictureArrangeMode.ContentFrameBorderAlign)
            {
                ContentFrameArrangeService.Arrange(app, options, targets);
                return;
            }

            ArrangeOptions coreOptions = options;
            // For PositionRowFitTotalWidth, the SeedGridBeforePositionRow flag is set on the
            // object that CloneArrangeOptions returns, and not on the options argument. Only that
            // returned object is passed to ArrangeCore.
            if (options?.ArrangeMode == PictureArrangeMode.PositionRowFitTotalWidth)
            {
                coreOptions = CloneArrangeOptions(options);
                coreOptions.SeedGridBeforePositionRow = true;
            }

            ArrangeCore(app, coreOptions, targets);
        }

        /// <summary>
        /// 按已确认的句法方案固化行带。
        /// </summary>
        public static void ArrangeConfirmedRowBands(
            Application app,
            ArrangeOptions options,
            IReadOnlyList<Shape> shapes,
            ArrangeStructurePlan plan)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            if (plan?.Rows == null || plan.Rows.Count == 0)
                throw new InvalidOperationException("行带方案缺少行。");

            // Shape Ids must be unique, because ToDictionary throws on a repeated key. Plan
            // figures whose ShapeId is not in this map are skipped silently.
            Dictionary<int, Shape> byId = shapes.ToDictionary(s => s.Id);
            List<List<Shape>> bands = new List<List<Shape>>();
            foreach (ArrangeStructureRow row in plan.Rows)
            {
                List<Shape> band = new List<Shape>();
                // Rows with no figures, and rows whose figures all resolve to nothing, add no
                // band. Because of this, band indexes can drift from plan row indexes.
                if (row?.Figures == null)
                    continue;
                foreach (ArrangeFigureRef fig in row.Figures)
                {
                    if (byId.TryGetValue(fig.ShapeId, out Shape s))
                        band.Add(s);
                }
                if (band.Count > 0)
                    bands.Add(band);
            }
            if (bands.Count == 0)
                throw new InvalidOperationException("行带可排版图片不足。");

            // 写形状前先开启新的撤销步骤。
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // The band order is flattened here, and this same order is later used to consume the
            // flat rect list.
            List<Shape> all = bands.SelectMany(b => b).ToList();
            Dictionary<Shape, SubFigureLayoutSnap> snaps = CollectSubFigureLayoutSnapshots(all);
            // The minimum Left and Top over all snapshots become the origin, so the arranged group
            // starts at the current top-left corner of the selection.
            double left = all.Min(s => snaps[s].Left);
            double top = all.Min(s => snaps[s].Top);
            // Gaps are clamped to zero or more. The target width is floored at 0.01 cm, so the
            // planner never gets a zero or negative width.
            double colGap = CmToPoints(Math.Max(0, options.ColumnGapCm));
            double rowGap = CmToPoints(Math.Max(0, options.RowGapCm));
            double targetW = CmToPoints(Math.Max(0.01, ResolvePositionRowTargetWidthCm(options)));

            List<IReadOnlyList<double>> bandRatios = new List<IReadOnlyList<double>>();
            List<bool> bandFullBleed = new List<bool>();
            for (int bi = 0; bi < bands.Count; bi++)
            {
                List<Shape> band = bands[bi];
                bandRatios.Add(band.Select(s =>
                {
                    SubFigureLayoutSnap snap = snaps[s];
                    // The aspect ratio is width over height, with both the height and the result
                    // floored at 1e-6. A 400×300 snapshot gives 1.333, and a zero-height one gives
                    // width divided by 1e-6 instead of a division by zero.
                    return Math.Max(1e-6, snap.Width / Math.Max(1e-6, snap.Height));
                }).ToList());
                // A band is full-bleed only when all of these hold: the template is
                // GridPlusFooter, it is the last band, it has exactly one shape, and that shape is
                // marked FullBleedFooter in the plan's last row.
                bool footerFb = plan.TemplateKind == ArrangeStructureTemplateKind.GridPlusFooter
                                && bi == bands.Count - 1
                                && band.Count == 1
                                && plan.Rows[plan.Rows.Count - 1].Figures.Any(f =>
                                    f.ShapeId == band[0].Id && f.Role == ArrangeFigureRole.FullBleedFooter);
                bandFullBleed.Add(footerFb);
            }

            List<(double Left, double Top, double Width, double Height)> rects =
                PlanConfirmedRowBandRects(bandRatios, bandFullBleed, targetW, colGap, rowGap, left, top);

            Dictionary<Shape, PlannedLayoutRect> ordered = new Dictionary<Shape, PlannedLayoutRect>();
            // k walks the flat rects in the same band-then-shape order used to build bandRatios.
            // The planner is expected to return exactly one rect per shape in that order, or the
            // indexing goes out of range.
            int k = 0;
            for (int bi = 0; bi < bands.Count; bi++)
            {
                foreach (Shape s in bands[bi])
                {
                    var r = rects[k++];
                    ordered[s] = new PlannedLayoutRect(r.Left, r.Top, r.Width, r.Height);
                }
            }

            // The main-picture boxes are captured before anything moves, so the inset sync can
            // compare the old boxes with the new ones.
            Dictionary<int, InsetFigureArrangeCompanionService.MainSlideBBox> insetBoxesBefore =
                InsetFigureArrangeCompanionService.SnapshotMainSlideBoxes(all);
            Slide slide = (Slide)app.ActiveWindow.View.Slide;
            ApplyPositionRowLayoutPlan(ordered);
            // Width fitting runs after the planned rects are applied. It uses the left margin in
            // points, clamped to zero or more.
            if (options.MaxGroupWidthCm > 0)
                FigureGroupWidthFit.FitHorizontalGroupToMaxWidth(
                    all,
                    CmToPoints(options.MaxGroupWidthCm),
                    Math.Max(0, options.MaxGroupWidthFitLeftMarginPt));
            InsetFigureArrangeCompanionService.SyncInsetFiguresFollowingArrangedMains(
                slide, all, insetBoxesBefore);
            QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
        }

        /// <summary>
        /// 按堆叠带方案自上而下逐带排版全部主图。
        /// </summary>
        public static void ArrangeConfirmedStackedBands(
            Application app,
            ArrangeOptions options,
            IReadOnlyList<Shape> shapes,
            ArrangeStructurePlan plan)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            if (plan == null || !plan.HasStackedBands)
                throw new InvalidOperationException("堆叠带方案缺少层级。");

            // As in the row-band method, Ids must be unique. The local add function removes
            // duplicate Ids, so a figure listed twice in reading order is counted once.
            Dictionary<int, Shape> byId = shapes.ToDictionary(s => s.Id);
            List<Shape> all = new List<Shape>();
            HashSet<int> seen = new HashSet<int>();

            void add(Shape s)
            {
                if (s == null || seen.Contains(s.Id))
                    return;
                seen.Add(s.Id);
                all.Add(s);
            }

            Shape Resolve(ArrangeFigureRef fig) =>
                fig != null && byId.TryGetValue(fig.ShapeId, out Shape s) ? s : null;

            foreach (ArrangeFigureRef fig in plan.EnumerateFiguresInReadingOrder())
                add(Resolve(fig));

            // At least two distinct resolved pictures are needed, otherwise the method throws
            // before the undo entry is opened.
            if (all.Count < 2)
                throw new InvalidOperationException("堆叠带可排版图片不足。");

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            Dictionary<Shape, SubFigureLayoutSnap> snaps = CollectSubFigureLayoutSnapshots(all);
            double left = all.Min(s => snaps[s].Left);
            double top = all.Min(s => snaps[s].Top);
            double colGap = CmToPoints(Math.Max(0, options.ColumnGapCm));
            double rowGap = CmToPoints(Math.Max(0, options.RowGapCm));
            double targetW = CmToPoints(Math.Max(0.01, ResolvePositionRowTargetWidthCm(options)));

            // top is the running cursor. Each band is placed at the current top, then top moves to
            // that band's lowest bottom edge plus rowGap. For example, top 50 with rects ending at
            // 150 and 170 and a rowGap of 14.17 pt gives a next top of 184.17.
            var ordered = new Dictionary<Shape, PlannedLayoutRect>();
            foreach (ArrangeLayoutBand band in plan.Bands)
            {
                if (band == null)
                    continue;

                // A split band is planned as one row through the same row planner, with only a
                // single ratio list. A split band whose figures all fail to resolve is skipped and
                // does not move top.
                if (band.Kind == ArrangeLayoutBandKind.SplitBand)
                {
                    List<Shape> pairRow = (band.Figures ?? new List<ArrangeFigureRef>())
                        .Select(Resolve)
                        .Where(s => s != null)
                        .ToList();
                    if (pairRow.Count == 0)
                        continue;

                    List<double> ratios = pairRow.Select(s => snaps[s].Width / Math.Max(1e-6, snaps[s].Height)).ToList();
                    // A single-figure split band is full-bleed if any of its figures has the
                    // footer or header full-bleed role.
                    bool fullBleedRow = pairRow.Count == 1
                                        && band.Figures.Any(f =>
                                            f.Role == ArrangeFigureRole.FullBleedFooter
                                            || f.Role == ArrangeFigureRole.FullBleedHeader);
                    List<(double Left, double Top, double Width, double Height)> one = PlanConfirmedRowBandRects(
                        new[] { ratios },
                        new[] { fullBleedRow },
                        targetW,
                        colGap,
                        rowGap,
                        left,
                        top);
                    // Only as many rects are assigned as both lists hold, so a short planner
                    // result leaves some shapes without a rect. The final count check then reports
                    // that.
                    for (int di = 0; di < pairRow.Count && di < one.Count; di++)
                    {
                        (double Left, double Top, double Width, double Height) r = one[di];
                        ordered[pairRow[di]] = new PlannedLayoutRect(r.Left, r.Top, r.Width, r.Height);
                    }

                    if (one.Count > 0)
                        top = one.Max(r => r.Top + r.Height) + rowGap;
                    continue;
                }

                Shape main = Resolve(band.SidePillar);
                bool centerPillar = band.SidePillarSlot == ArrangeSidePillarSlot.Center;
                if (main == null)
                    throw new InvalidOperationException("堆叠带中的侧柱块缺少大图。");

                // A centre pillar needs at least one resolved partner row on each side. The solver
                // result must cover every distinct shape in centerAll, or the band is rejected
                // with a hint to widen the width or narrow the column gap.
                if (centerPillar)
                {
                    List<List<Shape>> leftPartners = ResolvePartnerShapeRows(band.LeftPartnerRows, Resolve);
                    List<List<Shape>> rightPartners = ResolvePartnerShapeRows(band.RightPartnerRows, Resolve);
                    if (leftPartners.Count == 0 || rightPartners.Count == 0)
                        throw new InvalidOperationException("中通高块缺少左或右伙伴行。");

                    var centerAll = new List<Shape> { main };
                    foreach (List<Shape> pr in leftPartners.Concat(rightPartners))
                        centerAll.AddRange(pr);

                    _ = Median(centerAll.Select(s => snaps[s].Height).ToList());

                    Dictionary<Shape, PlannedLayoutRect> conf =
                        TryComputeConfirmedCenterPillarRects(
                            snaps,
                            main,
                            leftPartners,
                            rightPartners,
                            left,
                            top,
                            colGap,
                            rowGap,
                            targetW);
                    if (conf == null || conf.Count != centerAll.Distinct().Count())
                        throw new InvalidOperationException(
                            "无法按中通高+左右伙伴完成闭式排版。请调大版心宽度或减小列距后再试。");

                    foreach (KeyValuePair<Shape, PlannedLayoutRect> kv in conf)
                        ordered[kv.Key] = kv.Value;

                    top = conf.Max(r => r.Value.Top + r.Value.Height) + rowGap;
                    continue;
                }

                // A side pillar uses PartnerRows, not the left and right lists. Partner rows that
                // resolve to nothing are dropped before the check that at least one row remains.
                if (band.PartnerRows == null || band.PartnerRows.Count == 0)
                    throw new InvalidOperationException("堆叠带中的侧柱块缺少大图或伙伴行。");

                var partnerRows = new List<List<Shape>>();
                var pillarAll = new List<Shape> { main };
                foreach (ArrangeStructureRow row in band.PartnerRows)
                {
                    var partners = new List<Shape>();
                    if (row?.Figures != null)
                    {
                        foreach (ArrangeFigureRef fig in row.Figures)
                        {
                            Shape ps = Resolve(fig);
                            if (ps != null)
                            {
                                partners.Add(ps);
                                pillarAll.Add(ps);
                            }
                        }
                        if (partners.Count > 0)
                            partnerRows.Add(partners);
                    }
                }

                if (partnerRows.Count == 0)
                    throw new InvalidOperationException("堆叠带中的侧柱块缺少伙伴行。");

                // The median height of the main picture and its partners is passed to the solver
                // as the pillar height. The solver result must then cover every shape in
                // pillarAll.
                double pillarHeight = Median(pillarAll.Select(s => snaps[s].Height).ToList());
                Dictionary<Shape, PlannedLayoutRect> solved = TryComputeConfirmedSidePillarRects(
                    pillarAll,
                    snaps,
                    main,
                    partnerRows,
                    Array.Empty<Shape>(),
                    band.SidePillarOnLeft,
                    left,
                    top,
                    colGap,
                    rowGap,
                    targetW,
                    pillarHeight);
                if (solved == null || solved.Count != pillarAll.Count)
                    throw new InvalidOperationException(
                        "无法按通栏+局部侧柱完成闭式排版。请调大版心宽度或减小列距后再试。");

                foreach (KeyValuePair<Shape, PlannedLayoutRect> kv in solved)
                    ordered[kv.Key] = kv.Value;

                top = solved.Max(r => r.Value.Top + r.Value.Height) + rowGap;
            }

            // Each shape from the reading-order list must have a rect from some band before
            // anything is written to the slide.
            if (ordered.Count != all.Count)
                throw new InvalidOperationException("堆叠带排版未能覆盖全部图片。");

            Dictionary<int, InsetFigureArrangeCompanionService.MainSlideBBox> insetBoxesBefore =
                InsetFigureArrangeCompanionService.SnapshotMainSlideBoxes(all);
            Slide slide = (Slide)app.ActiveWindow.View.Slide;
            ApplyPositionRowLayoutPlan(ordered);
            if (options.MaxGroupWidthCm > 0)
                FigureGroupWidthFit.FitHorizontalGroupToMaxWidth(
                    all,
                    CmToPoints(options.MaxGroupWidthCm),
                    Math.Max(0, options.MaxGroupWidthFitLeftMarginPt));
            InsetFigureArrangeCompanionService.SyncInsetFiguresFollowingArrangedMains(
                slide, all, insetBoxesBefore);
            QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
        }
    }
}
