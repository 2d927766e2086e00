/*
 * Imports EMF/WMF vector files into the active PowerPoint slide, then optionally scales the
 * imported shapes to a journal width and arranges them. Both public entry points normalise the
 * path list, apply presentation image quality settings, and may run a preflight probe on the first
 * file that lets the user cancel. They then import through PictureImportService into a
 * caller-visible list of top-level shapes. ApplyPostImport then runs width fitting before
 * arranging, and it can also be called on its own for shapes imported elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
// ==============================================================
// 类型：Origin 一键导入 Services 流程
// 编码：UTF-8（无 BOM）
// 功能概述：选文件 → 导入 → 几何/排版后处理
// 内容摘要：
//   1) PowerPoint 检查 + 用户选择 EMF/WMF
//   2) Origin EMF 导入选项页 → PictureImportService 导入
//   3) FitToJournalWidthAfterImport / ArrangeAfterImport（与「一键精简」顺序一致）
// 所属项目：PPTPlusPlus
// 依赖：PictureImportService、ImageArrangeService
// ==============================================================
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static class OriginImportWorkflowService
    {
        /// <summary>
        /// One-click path that always imports with Separate combining, whatever mode the options
        /// carry, and returns the imported count, or 0 when the user cancels at preflight.
        /// </summary>
        public static int RunOneClickImportFromFiles(
            Microsoft.Office.Interop.PowerPoint.Application app,
            IReadOnlyList<string> filePaths,
            PictureImportOptions importOptions,
            OriginImportPostContext postContext)
        {
            if (app == null)
            {
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            }

            // When the caller passes options, opt is that same object, so the three assignments
            // below change the caller's instance as well as this import.
            var opt = importOptions ?? PictureImportStore.LoadOrDefault();
            opt.DefaultEmfCombineMode = EmfImportCombineMode.Separate;
            opt.EmfGroupForScaleAfterBreakApart = true;
            opt.MergeAxisTitlesAfterBreakApart = true;

            PresentationImageQualityService.EnsureAppliedBeforeImport(app, opt);

            // A list with no usable EMF/WMF entries throws instead of returning 0, so callers can
            // tell "nothing valid chosen" from "user cancelled".
            var paths = PictureImportService.NormalizeVectorMetafilePaths(filePaths, opt.SortByFileName);
            if (paths.Count == 0)
            {
                throw new InvalidOperationException("未选择有效的 EMF/WMF 文件。");
            }

            // Only the first path is probed; returning 0 here happens before any shape is
            // inserted.
            if (!TryPreflightAndConfirm(app, paths[0], opt.PreflightEmfBeforeImport))
            {
                return 0;
            }

            var topLevel = new List<Shape>();
            // ImportEmfToActiveSlide fills topLevel, and the post-processing step reads that list
            // rather than the slide.
            int imported = PictureImportService.ImportEmfToActiveSlide(
                app, paths, opt, EmfImportCombineMode.Separate, topLevel);

            ApplyPostImport(app, topLevel, opt, postContext);
            return imported;
        }

        /// <summary>按当前组合方式导入，并在需要时启动与一键 EMF 相同的几何/排版后处理。</summary>
        public static int RunFileImportWithPostProcess(
            Microsoft.Office.Interop.PowerPoint.Application app,
            IReadOnlyList<string> filePaths,
            PictureImportOptions importOptions,
            EmfImportCombineMode combineMode,
            OriginImportPostContext postContext)
        {
            return RunFileImportWithPostProcess(app, filePaths, importOptions, combineMode, postContext, null);
        }

        /// <summary>同上；<paramref name="topLevelShapesOut"/> 可选，在导入并完成后处理后返回本批顶层形状（供按页 PDF 裁边继续处理同一批 EMF）。</summary>
        public static int RunFileImportWithPostProcess(
            Microsoft.Office.Interop.PowerPoint.Application app,
            IReadOnlyList<string> filePaths,
            PictureImportOptions importOptions,
            EmfImportCombineMode combineMode,
            OriginImportPostContext postContext,
            IList<Shape> topLevelShapesOut)
        {
            // With null options the files are sorted by name by default, and null options are
            // still passed on to the quality and import calls.
            var paths = PictureImportService.NormalizeVectorMetafilePaths(filePaths, importOptions?.SortByFileName ?? true);
            if (paths.Count == 0)
            {
                throw new InvalidOperationException("未选择有效的 EMF/WMF 文件。");
            }

            PresentationImageQualityService.EnsureAppliedBeforeImport(app, importOptions);

            // Group mode skips preflight entirely and goes straight to import and post-processing.
            if (combineMode == EmfImportCombineMode.Group)
            {
                var tmp = new List<Shape>();
                int imported = PictureImportService.ImportEmfToActiveSlide(app, paths, importOptions, combineMode, tmp);
                ApplyPostImport(app, tmp, importOptions, postContext);
                CopyTopLevelShapesOut(tmp, topLevelShapesOut);
                return imported;
            }

            // Null options mean preflight is on.
            if (!TryPreflightAndConfirm(app, paths[0], importOptions?.PreflightEmfBeforeImport ?? true))
            {
                // The output list is cleared on cancel so the caller never reuses shapes from an
                // earlier batch.
                if (topLevelShapesOut != null)
                {
                    topLevelShapesOut.Clear();
                }

                return 0;
            }

            var topLevel = new List<Shape>();
            int importedSep = PictureImportService.ImportEmfToActiveSlide(app, paths, importOptions, combineMode, topLevel);
            ApplyPostImport(app, topLevel, importOptions, postContext);
            CopyTopLevelShapesOut(topLevel, topLevelShapesOut);
            return importedSep;
        }

        /// <summary>
        /// Clears the destination even when source is null, then copies only non-null shapes; a
        /// null destination makes this a no-op.
        /// </summary>
        private static void CopyTopLevelShapesOut(IReadOnlyList<Shape> source, IList<Shape> destination)
        {
            if (destination != null)
            {
                destination.Clear();
            }

            if (destination == null || source == null)
            {
                return;
            }

            foreach (var s in source)
            {
                if (s != null)
                {
                    destination.Add(s);
                }
            }
        }

        private static bool TryPreflightAndConfirm(
            Microsoft.Office.Interop.PowerPoint.Application app,
            string firstPath,
            bool enabled)
        {
            // Returns true, meaning proceed, whenever preflight is off, the path is blank, or no
            // slide is active, so import is never blocked for lack of a slide view.
            if (!enabled || string.IsNullOrWhiteSpace(firstPath))
            {
                return true;
            }

            // The view's Slide is cast with as, so a non-Slide view yields null and preflight is
            // skipped.
            var slide = app?.ActiveWindow?.View?.Slide as Slide;
            if (slide == null)
            {
                return true;
            }

            var preflight = EmfImportPreflightService.ProbeFileOnSlide(slide, firstPath);
            return EmfImportPreflightService.ConfirmProceedAfterPreflight(
                preflight,
                System.IO.Path.GetFileName(firstPath));
        }

        /// <summary>
        /// Width fitting runs before arranging, so the arrange step lays out shapes at their fitted
        /// size.
        /// </summary>
        public static void ApplyPostImport(
            Microsoft.Office.Interop.PowerPoint.Application app,
            IReadOnlyList<Shape> topLevelShapes,
            PictureImportOptions importOptions,
            OriginImportPostContext postContext)
        {
            if (topLevelShapes == null || topLevelShapes.Count == 0)
            {
                return;
            }

            // An input that is non-empty but made only of nulls returns here, just like an empty
            // one.
            var working = topLevelShapes.Where(s => s != null).ToList();
            if (working.Count == 0)
            {
                return;
            }

            // A null context gives maxW 0, which fails the > 0 test below, so width fitting is
            // skipped even when the option is on.
            double maxW = postContext?.JournalMaxWidthCm ?? 0;
            if (importOptions?.FitToJournalWidthAfterImport == true
                && maxW > 0
                && !EmfImportShapeCollector.IsLooseBrokenEmfParts(working))
            {
                double maxPt = ImageArrangeService.CmToPoints(maxW);
                // The left outset is in points and defaults to 0 without a context.
                double leftOutset = postContext?.JournalLeftOutsetPt ?? 0;
                FigureGroupWidthFit.FitShapeBoundsToMaxWidth(working, maxPt, leftOutset);
            }

            if (importOptions?.ArrangeAfterImport == true && postContext?.ArrangeAfter != null)
            {
                // Only plain arrange-target pictures or broken EMF import groups take part; other
                // shapes in the batch stay where they are.
                var arrangeTargets = working
                    .Where(s => s != null
                                && (ShapePictureHelper.IsArrangeTargetPicture(s)
                                    || ShapePictureHelper.IsBrokenEmfImportGroup(s)))
                    .ToList();
                // With fewer than two targets there is nothing to arrange relative to, so a single
                // imported figure is left alone.
                if (arrangeTargets.Count >= 2)
                {
                    // Any exception from selecting or arranging is caught here, so the import
                    // count is still returned to the caller.
                    try
                    {
                        SmartSelectionService.ApplySelectionToShapes(app, arrangeTargets);
                        ImageArrangeService.Arrange(app, postContext.ArrangeAfter, arrangeTargets);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
