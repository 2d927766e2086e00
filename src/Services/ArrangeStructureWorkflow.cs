/*
 * Runs structure arrangement on the active slide. It collects pictures, drops shapes flagged by
 * sanitizing, separates inset pictures from host pictures, and matches a structure plan on the
 * hosts. That plan is either confirmed in a preview dialog or applied directly after a
 * low-confidence prompt. ApplyPlan picks an arrangement routine from the plan's shape and moves
 * only the hosts; the insets are restored afterwards and scale bars are re-synced. Inset bindings
 * are always put on the plan before the arrangement runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;

namespace EVNERIA.Services
{
    /// <summary>结构排版：识别 → 预览确认 → 填梯排版。</summary>
    internal static class ArrangeStructureWorkflow
    {
        /// <summary>
        /// Same as the overload below, but discards the confirmed plan.
        /// </summary>
        public static bool TryRunWithPreview(Microsoft.Office.Interop.PowerPoint.Application app, ArrangeOptions options)
        {
            return TryRunWithPreview(app, options, out _);
        }

        public static bool TryRunWithPreview(
            Microsoft.Office.Interop.PowerPoint.Application app,
            ArrangeOptions options,
            out ArrangeStructurePlan confirmedPlan)
        {
            confirmedPlan = null;
            // A missing slide or null options throws instead of returning false; false means only
            // that the user cancelled.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // PrepareMatch throws when fewer than two host pictures remain.
            PrepareMatch(app, options, out var shapes, out var hosts, out var nesting, out var plan);
            // The dialog receives the detected plan, the row-band tolerance and the column count
            // floored at 1.
            using (var dlg = new ArrangeStructurePreviewForm(plan, hosts, options.RowBandRelativeTolerance, Math.Max(1, options.Columns)))
            {
                // Cancelling, or a dialog that yields no plan, returns false before any shape is
                // moved.
                if (OfficeModalHelper.ShowDialog(dlg, null) != System.Windows.Forms.DialogResult.OK || dlg.ConfirmedPlan == null)
                {
                    return false;
                }

                var confirmed = dlg.ConfirmedPlan;
                // The detected inset bindings are set again on the plan the dialog returns, before
                // inset counts are applied and the layout runs.
                confirmed.Insets = nesting.Bindings;
                ArrangeInsetNestingService.ApplyInsetCountsToPlan(confirmed);
                ApplyPlan(app, options, hosts, confirmed);

                // Insets are restored only after the hosts have moved, using the full shape list
                // rather than just the hosts.
                ArrangeInsetNestingService.RestoreInsets(
                    (Slide)app.ActiveWindow.View.Slide,
                    shapes,
                    nesting.Bindings);
                SyncCompanionsAfterStructureArrange(app, nesting.Bindings);
                confirmedPlan = confirmed;
                return true;
            }
        }

        /// <summary>不弹预览窗，按识别结果一键应用（低置信度时仍需确认）。</summary>
        public static bool TryRunBestMatch(
            Microsoft.Office.Interop.PowerPoint.Application app,
            ArrangeOptions options,
            out ArrangeStructurePlan appliedPlan)
        {
            appliedPlan = null;
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            PrepareMatch(app, options, out var shapes, out var hosts, out var nesting, out var plan);
            plan.Insets = nesting.Bindings;
            ArrangeInsetNestingService.ApplyInsetCountsToPlan(plan);
            // The host count falls back to the shape count, then 0. A non-empty warning triggers a
            // Yes/No prompt.
            string warn = ArrangeStructureMatcher.TryDescribeLowConfidence(plan, hosts?.Count ?? shapes?.Count ?? 0);
            if (!string.IsNullOrEmpty(warn))
            {
                var go = System.Windows.Forms.MessageBox.Show(
                    warn + "\r\n\r\n仍按当前识别结果排列？\r\n（选「否」可取消，再从菜单用「粗对齐同行」后重试）",
                    "FireLorvara",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question);
                // Any answer other than Yes cancels, and nothing is moved.
                if (go != System.Windows.Forms.DialogResult.Yes)
                {
                    appliedPlan = null;
                    return false;
                }
            }
            ApplyPlan(app, options, hosts, plan);
            ArrangeInsetNestingService.RestoreInsets(
                (Slide)app.ActiveWindow.View.Slide,
                shapes,
                nesting.Bindings);
            SyncCompanionsAfterStructureArrange(app, nesting.Bindings);
            appliedPlan = plan;
            return true;
        }

        /// <summary>
        /// Re-syncs scale bars for each bound inset, then all quick scale bars on the slide. Any
        /// exception is swallowed, so a sync failure never fails an arrangement that has already
        /// been applied.
        /// </summary>
        private static void SyncCompanionsAfterStructureArrange(
            Microsoft.Office.Interop.PowerPoint.Application app,
            IReadOnlyList<ArrangeInsetBinding> insetBindings = null)
        {
            try
            {
                var slide = (Slide)app.ActiveWindow.View.Slide;
                if (insetBindings != null)
                {
                    foreach (var b in insetBindings)
                    {
                        if (b == null)
                        {
                            continue;
                        }

                        var inset = ShapePictureHelper.FindShapeById(slide, b.InsetShapeId);
                        if (inset != null)
                        {
                            QuickScaleBarService.SyncScaleBarsForPicture(slide, inset);
                        }
                    }
                }

                QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
            }
            catch
            {
                // ignore
            }
        }

        private static void PrepareMatch(
            Microsoft.Office.Interop.PowerPoint.Application app,
            ArrangeOptions options,
            out List<Microsoft.Office.Interop.PowerPoint.Shape> shapes,
            out List<Microsoft.Office.Interop.PowerPoint.Shape> hosts,
            out ArrangeInsetNestingService.NestingResult nesting,
            out ArrangeStructurePlan plan)
        {
            // When non-pictures are excluded, the collected list is filtered a second time with
            // the arrange-target test.
            shapes = ShapePictureHelper.CollectTargetPictures(app, options.ExcludeNonPictureShapes);
            if (options.ExcludeNonPictureShapes)
            {
                shapes = shapes.Where(ShapePictureHelper.IsArrangeTargetPicture).ToList();
            }

            // Sanitizing splits the shapes into kept ones and removed names; only the kept shapes
            // go on, and the removed count feeds the reason note below.
            var sanitized = ArrangeSelectionSanitizeService.Sanitize(shapes);
            shapes = sanitized.Kept;
            if (shapes.Count < 2)
            {
                throw new InvalidOperationException("请至少选中 2 张图片（或确保当前页有可排版图片）。");
            }

            nesting = ArrangeInsetNestingService.Detect(shapes);
            hosts = nesting.Hosts;
            // The message differs when inset detection is what dropped the host count below two.
            if (hosts.Count < 2)
            {
                throw new InvalidOperationException(nesting.InsetIds.Count > 0
                    ? "除去图中图插图后可排版图片不足 2 张，请增加选区或取消部分嵌套图。"
                    : "请至少选中 2 张图片（或确保当前页有可排版图片）。");
            }

            // Matching uses only the host pictures; the columns option is floored at 1.
            plan = ArrangeStructureMatcher.Match(
                hosts,
                options.RowBandRelativeTolerance,
                Math.Max(1, options.Columns),
                options.AdaptiveRowBandTolerance);
            plan.Insets = nesting.Bindings;
            ArrangeInsetNestingService.ApplyInsetCountsToPlan(plan);

            // Prefixes each non-empty candidate reason with the removal note. For example, with 2
            // removed it reads "已排除疑似色条/标尺/字母框 2 个 · …". Reasons already containing "已排除" are left
            // alone so the prefix is not repeated.
            if (sanitized.RemovedNames.Count > 0)
            {
                string note = "已排除疑似色条/标尺/字母框 " + sanitized.RemovedNames.Count + " 个";
                if (plan.Candidates != null)
                {
                    foreach (ArrangeStructureCandidate c in plan.Candidates)
                    {
                        if (!string.IsNullOrEmpty(c.Reason) && !c.Reason.Contains("已排除"))
                        {
                            c.Reason = note + " · " + c.Reason;
                        }
                    }
                }
            }
        }

        private static void ApplyPlan(
            Microsoft.Office.Interop.PowerPoint.Application app,
            ArrangeOptions options,
            List<Microsoft.Office.Interop.PowerPoint.Shape> shapes,
            ArrangeStructurePlan plan)
        {
            // The checks run in priority order, and stacked bands win over any template kind.
            if (plan.HasStackedBands)
            {
                ImageArrangeService.ArrangeConfirmedStackedBands(app, options, shapes, plan);
                return;
            }

            // Side-pillar templates are used only when the plan actually names a pillar figure;
            // otherwise they fall through to the later checks.
            if ((plan.TemplateKind == ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom
                 || plan.TemplateKind == ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom)
                && plan.SidePillar != null)
            {
                ApplySidePillarPartnersPlusBottom(app, options, shapes, plan);
                return;
            }

            // A span grid needs cells and positive grid sizes; otherwise it falls through to the
            // row-based paths.
            if (plan.TemplateKind == ArrangeStructureTemplateKind.SpanGrid
                && plan.SpanCells != null
                && plan.SpanCells.Count > 0
                && plan.SpanGridRows > 0
                && plan.SpanGridCols > 0)
            {
                ImageArrangeService.ArrangeConfirmedSpanGrid(app, options, shapes, plan);
                return;
            }

            if (plan.Rows != null && plan.Rows.Count > 0
                && (plan.TemplateKind == ArrangeStructureTemplateKind.VaryingRows
                    || plan.TemplateKind == ArrangeStructureTemplateKind.OnePlusThree
                    || plan.TemplateKind == ArrangeStructureTemplateKind.Unknown
                    || plan.TemplateKind == ArrangeStructureTemplateKind.GridPlusFooter
                    || plan.TemplateKind == ArrangeStructureTemplateKind.RowsIrregular))
            {
                ImageArrangeService.ArrangeConfirmedRowBands(app, options, shapes, plan);
                return;
            }

            // The fallback flattens the plan's rows into a shape order by id and skips figures
            // whose shape is not in the list.
            var byId = shapes.ToDictionary(s => s.Id);
            var ordered = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            foreach (ArrangeStructureRow row in plan.Rows)
            {
                foreach (ArrangeFigureRef fig in row.Figures)
                {
                    if (byId.TryGetValue(fig.ShapeId, out var sh))
                    {
                        ordered.Add(sh);
                    }
                }
            }

            // Shapes the plan never mentions are appended at the end, so every host still gets
            // placed.
            AppendMissing(shapes, ordered);
            // The caller's options are cloned so the overrides below do not leak back into them.
            var o = CloneOptions(options);
            o.ArrangeMode = PictureArrangeMode.PositionRowFitTotalWidth;
            o.SortMode = PictureSortMode.ByPosition;
            // The plan's row pattern text drives how many pictures go in each row, while
            // PreserveShapeOrder keeps the flattened matrix order.
            o.RowPatternText = plan.ToRowPatternText();
            o.SeedGridBeforePositionRow = true;
            // 按矩阵顺序排列（1A B / C D…）
            o.PreserveShapeOrder = true;
            ImageArrangeService.Arrange(app, o, ordered);
        }

        private static void ApplySidePillarPartnersPlusBottom(
            Microsoft.Office.Interop.PowerPoint.Application app,
            ArrangeOptions options,
            List<Microsoft.Office.Interop.PowerPoint.Shape> shapes,
            ArrangeStructurePlan plan)
        {
            // Maps shape ids to shapes; a pillar id missing from the list throws instead of
            // arranging without it.
            var byId = shapes.ToDictionary(s => s.Id);
            if (!byId.TryGetValue(plan.SidePillar.ShapeId, out var pillar))
            {
                throw new InvalidOperationException("结构中的侧栏大图已不在选区中。");
            }

            // The pillar's row span is clamped to the plan. With SidePillarSpanRows 4 and 3 rows,
            // it becomes 2, which leaves one bottom row. With a single row, it becomes 1.
            int spanRows = Math.Max(1, plan.SidePillarSpanRows);
            if (spanRows > plan.Rows.Count)
            {
                spanRows = Math.Max(1, plan.Rows.Count - (plan.Rows.Count > 1 ? 1 : 0));
            }

            // Partner rows come from the first spanRows plan rows, and rows whose shapes are all
            // missing are dropped.
            var partnerRows = new List<List<Microsoft.Office.Interop.PowerPoint.Shape>>();
            for (int ri = 0; ri < spanRows && ri < plan.Rows.Count; ri++)
            {
                var row = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
                foreach (ArrangeFigureRef fig in plan.Rows[ri].Figures)
                {
                    if (byId.TryGetValue(fig.ShapeId, out var sh))
                    {
                        row.Add(sh);
                    }
                }

                if (row.Count > 0)
                {
                    partnerRows.Add(row);
                }
            }

            // All remaining rows are flattened into one bottom list, so their original row breaks
            // are not passed on.
            var bottomShapes = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            for (int ri = spanRows; ri < plan.Rows.Count; ri++)
            {
                foreach (ArrangeFigureRef fig in plan.Rows[ri].Figures)
                {
                    if (byId.TryGetValue(fig.ShapeId, out var sh))
                    {
                        bottomShapes.Add(sh);
                    }
                }
            }

            // At least one partner row is required; an empty bottom list is allowed.
            if (partnerRows.Count == 0)
            {
                throw new InvalidOperationException("侧栏版式缺少伙伴行。");
            }

            var o = CloneOptions(options);
            ImageArrangeService.ArrangeConfirmedSidePillarStructure(
                app,
                o,
                pillar,
                partnerRows,
                bottomShapes,
                plan.SidePillarOnLeft);
        }

        /// <summary>
        /// Adds each unmatched shape in its original order, comparing by Id; the cost grows
        /// quadratically with the shape count.
        /// </summary>
        private static void AppendMissing(
            List<Microsoft.Office.Interop.PowerPoint.Shape> shapes,
            List<Microsoft.Office.Interop.PowerPoint.Shape> ordered)
        {
            foreach (Microsoft.Office.Interop.PowerPoint.Shape sh in shapes)
            {
                if (!ordered.Any(o => o.Id == sh.Id))
                {
                    ordered.Add(sh);
                }
            }
        }

        /// <summary>
        /// Copies only the listed properties; any other ArrangeOptions property takes its default
        /// value in the clone.
        /// </summary>
        private static ArrangeOptions CloneOptions(ArrangeOptions source)
        {
            return new ArrangeOptions
            {
                SortMode = source.SortMode,
                ArrangeMode = source.ArrangeMode,
                ExcludeNonPictureShapes = source.ExcludeNonPictureShapes,
                Columns = source.Columns,
                ColumnGapCm = source.ColumnGapCm,
                RowGapCm = source.RowGapCm,
                ImageWidthCm = source.ImageWidthCm,
                ImageHeightCm = source.ImageHeightCm,
                MaxGroupWidthCm = source.MaxGroupWidthCm,
                MaxGroupWidthFitLeftMarginPt = source.MaxGroupWidthFitLeftMarginPt,
                RowBandRelativeTolerance = source.RowBandRelativeTolerance,
                AdaptiveRowBandTolerance = source.AdaptiveRowBandTolerance,
                BandOverlapFractionForSpan = source.BandOverlapFractionForSpan,
                RowTallVsSecondRatio = source.RowTallVsSecondRatio,
                RowTallVsMedianRatio = source.RowTallVsMedianRatio,
                SeedGridBeforePositionRow = source.SeedGridBeforePositionRow,
                PreserveShapeOrder = source.PreserveShapeOrder,
                SkipRowPatternSeed = source.SkipRowPatternSeed,
                RowPatternText = source.RowPatternText,
                FigureGeometries = source.FigureGeometries,
                RefGroupWidthPt = source.RefGroupWidthPt,
                RefGroupHeightPt = source.RefGroupHeightPt
            };
        }
    }
}
