/*
 * Checks the slide currently shown in PowerPoint against a journal template and returns a report
 * of findings. Run resolves the active presentation and slide, then calls a fixed series of
 * analyzers. Each one appends rows to the same SubmissionPreflightReport, and the rows are sorted
 * at the end. Most checks depend on the template and are skipped when it is null; only the export
 * row and the file-size row appear without one. The picture-based checks look at top-level
 * pictures only, ignoring anything inside groups. GroupPicturesIntoReadingOrderRows clusters
 * pictures into rows by vertical position.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>期刊风格预检：对当前页按期刊模板核对导出格式与 DPI、文件大小、字体嵌入、字号、线宽、效果、总宽、角标与比例尺。</summary>
    internal static partial class SubmissionPreflightService
    {
        /// <summary>
        /// Raw Office enum values kept as integers: msoGroup in MsoShapeType, msoTrue in
        /// MsoTriState and msoFillGradient in MsoFillType.
        /// </summary>
        private const int MsoGroup = 6;
        private const int MsoTrue = -1;
        private const int MsoFillGradient = 3;
        /// <summary>
        /// Builds a single report for the current slide. If there is no presentation or no slide,
        /// it returns with just one Fail row after the header. journalWidthMode selects the width
        /// limit used by the total-width check: 1 for single column, 2 for double column, and any
        /// other value skips that check.
        /// </summary>
        public static SubmissionPreflightReport Run(
            Microsoft.Office.Interop.PowerPoint.Application app,
            JournalTemplate journal,
            int exportDpi,
            SlideCompositeExportFormat exportFmt,
            string exportFmtLabel,
            int journalWidthMode)
        {
            var report = new SubmissionPreflightReport();
            // The header falls back from TemplateName to Id to a fixed placeholder, so it is never
            // null, even for a template with neither set.
            report.HeaderLine = journal != null
                ? string.Format(CultureInfo.CurrentCulture, "期刊模板: {0}", journal.TemplateName ?? journal.Id ?? "未命名")
                : "未选择期刊模板";
            // With no presentation open the host throws rather than returning null.
            Presentation prs = null;
            try { prs = app?.ActivePresentation; } catch { }
            if (prs == null)
            {
                // No slide-level checks can run without a presentation, so the report ends here
                // with one Fail row.
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Fail, "文档", "未检测到活动演示文稿。", string.Empty));
                return report;
            }

            // A presentation can be open while no slide can be resolved, for example when the view
            // has no current slide. That case is reported separately.
            var slide = TryGetCurrentSlide(app);
            if (slide == null)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Fail, "当前页", "无法定位当前正在查看的幻灯片。", string.Empty));
                return report;
            }
            // Only the current slide is examined, so the count is fixed at one and not taken from
            // the presentation.
            report.SlideCount = 1;

            var allShapesOnSlide = new List<Shape>();
            // If enumeration throws, the list keeps whatever shapes were collected before the
            // failure, and the checks run on that partial sample.
            try { AppendAllShapes(slide.Shapes, allShapesOnSlide); } catch { }
            report.ShapeCountVisited = allShapesOnSlide.Count;
            // The scope row records the slide index and how many shapes were sampled, so a low
            // count shows how much the shape rules actually covered.
            report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "范围", string.Format(CultureInfo.CurrentCulture, "仅检查当前页（第 {0} 页），采样 {1} 个形状。", slide.SlideIndex, report.ShapeCountVisited), string.Empty));

            // Analyzers run in this order, but each one adds its own rows independently. The final
            // sort decides the display order, not this call sequence.
            AnalyzeExportAndJournal(journal, exportDpi, exportFmt, exportFmtLabel ?? string.Empty, report);
            AnalyzePresentationFile(TryGetPresentationPath(prs), journal, report);
            AnalyzeShapeRules(allShapesOnSlide, journal, report);
            OriginVectorToolsService.AppendOriginSubmissionPreflight(slide, journal, report);
            AnalyzeBitmapStrokeWidths(slide, journal, report);
            AnalyzeSlideLayoutRules(slide, journal, journalWidthMode, report);
            // Sorting last keeps severities grouped, whichever analyzer produced each row.
            SortFindings(report.Findings);
            return report;
        }

        /// <summary>
        /// Splits pictures into rows for reading order. Pictures are visited by Top and then Left.
        /// A picture joins the last row when its Top is within a tolerance of that row's anchor;
        /// otherwise it starts a new row. Inside a row, pictures keep the Top-then-Left order in
        /// which they were visited.
        /// </summary>
        internal static List<List<Shape>> GroupPicturesIntoReadingOrderRows(IReadOnlyList<Shape> pictures)
        {
            // Null entries are dropped first, so a list holding only nulls returns no rows.
            var items = (pictures ?? Array.Empty<Shape>()).Where(p => p != null).ToList();
            if (items.Count == 0)
            {
                return new List<List<Shape>>();
            }

            if (items.Count == 1)
            {
                return new List<List<Shape>>
                {
                    new List<Shape> { items[0] }
                };
            }

            // Each height is floored at 1 pt so zero-height shapes cannot pull the median, and
            // with it the tolerance, down to zero.
            var heights = items
                .Select(p => Math.Max(1.0, p.Height))
                .OrderBy(x => x)
                .ToList();
            // With an even count this takes the upper middle value. For sorted heights 80, 100,
            // 120, 140 the index is 2, giving 120.
            var medianHeight = heights[heights.Count / 2];
            // The tolerance is 20% of the median height, at least 1 pt. With median 100, tops of 0
            // and 15 share a row, while a top of 30 starts a new row because 30 > 0 + 20.
            var rowTolerance = Math.Max(1.0, medianHeight * 0.20);

            var yOrdered = items
                .OrderBy(p => p.Top)
                .ThenBy(p => p.Left)
                .ToList();

            var rows = new List<List<Shape>>();
            var anchors = new List<double>();
            foreach (var pic in yOrdered)
            {
                var top = pic.Top;
                if (rows.Count == 0)
                {
                    rows.Add(new List<Shape> { pic });
                    anchors.Add(top);
                    continue;
                }

                var lastIndex = rows.Count - 1;
                if (top <= anchors[lastIndex] + rowTolerance)
                {
                    rows[lastIndex].Add(pic);
                    if (top < anchors[lastIndex])
                    {
                        anchors[lastIndex] = top;
                    }
                    continue;
                }

                rows.Add(new List<Shape> { pic });
                anchors.Add(top);
            }

            return rows;
        }

        /// <summary>
        /// Always adds an Info row with the current export settings. With a template it also checks
        /// the allowed-format list and, for raster export, the per-type DPI rows.
        /// </summary>
        private static void AnalyzeExportAndJournal(
            JournalTemplate journal,
            int exportDpi,
            SlideCompositeExportFormat exportFmt,
            string exportFmtLabel,
            SubmissionPreflightReport report)
        {
            report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "导出", string.Format(CultureInfo.CurrentCulture, "当前默认导出: {0}, DPI={1}", exportFmtLabel, exportDpi), string.Empty));
            if (journal == null) return;

            // A null or empty allow list means the template declares no format rule, so no format
            // row is added.
            if (journal.AllowExportFormats != null && journal.AllowExportFormats.Count > 0)
            {
                // A format outside the list only produces a Warn, not a Fail.
                if (ExportFormatAllowedByJournal(journal.AllowExportFormats, exportFmt, exportFmtLabel))
                {
                    report.Findings.Add(Mk(SubmissionPreflightSeverity.Pass, "导出格式", "当前导出格式在期刊允许列表中。", string.Join(", ", journal.AllowExportFormats)));
                }
                else
                {
                    report.Findings.Add(Mk(SubmissionPreflightSeverity.Warn, "导出格式", string.Format(CultureInfo.CurrentCulture, "当前导出格式 {0} 未在期刊允许列表中声明。", exportFmtLabel), string.Join(", ", journal.AllowExportFormats)));
                }
            }

            // DPI rows only apply when the export is a raster format and the template enables the
            // resolution check. Vector export skips them entirely.
            if (!IsRasterSlideExportFormat(exportFmt) || !IsEnabled(journal.CheckImageResolution))
            {
                return;
            }

            // Line art, grayscale and color each get their own row, each compared against the same
            // export DPI.
            AddDpiRow(report, "线稿 DPI", journal.LineArtDpi, exportDpi);
            AddDpiRow(report, "灰度图 DPI", journal.GrayImageDpi, exportDpi);
            AddDpiRow(report, "彩图 DPI", journal.ColorImageDpi, exportDpi);
        }

        /// <summary>
        /// Reads the saved file on disk, not the in-memory document, so unsaved edits are not
        /// reflected in the size or font results.
        /// </summary>
        private static void AnalyzePresentationFile(string presentationPath, JournalTemplate journal, SubmissionPreflightReport report)
        {
            // An unsaved presentation has no path, and a path that no longer exists is treated the
            // same way. Both skip the size and font checks with one Info row.
            if (string.IsNullOrWhiteSpace(presentationPath) || !File.Exists(presentationPath))
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "文件", "当前演示文稿尚未保存到磁盘，跳过文件大小和字体嵌入检查。", string.Empty));
                return;
            }

            try
            {
                var fileInfo = new FileInfo(presentationPath);
                // Converts bytes to MiB: 5,242,880 bytes gives 5.00.
                var sizeMb = fileInfo.Length / (1024.0 * 1024.0);
                var severity = SubmissionPreflightSeverity.Pass;
                var message = string.Format(CultureInfo.CurrentCulture, "文件大小 {0:F2} MB", sizeMb);
                // A MaxFileSizeMB of zero or less disables the limit, so the size row is then
                // always Pass. Exceeding the limit is only a Warn.
                if (journal != null && journal.MaxFileSizeMB > 0 && sizeMb > journal.MaxFileSizeMB)
                {
                    severity = SubmissionPreflightSeverity.Warn;
                    message = string.Format(CultureInfo.CurrentCulture, "文件大小 {0:F2} MB，超过模板建议上限 {1} MB。", sizeMb, journal.MaxFileSizeMB);
                }
                report.Findings.Add(Mk(severity, "文件大小", message, presentationPath));
            }
            catch (Exception ex)
            {
                // A failure reading the size is reported as Info with the exception message, and
                // the font check below still runs.
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "文件大小", "无法读取当前文件大小。", ex.Message));
            }

            if (journal == null || !journal.NeedEmbedFont)
            {
                return;
            }

            // The result has three states: true when the fonts folder is found, false when the
            // package has none, and null when the file cannot be read as a .pptx package.
            var embedded = TryDetectPptxFontFolder(presentationPath);
            if (embedded == true)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Pass, "字体嵌入", "检测到 ppt/fonts，文稿可能已嵌入字体。", string.Empty));
            }
            else if (embedded == false)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Warn, "字体嵌入", "未检测到 ppt/fonts，建议确认 PowerPoint 的字体嵌入选项。", string.Empty));
            }
            else
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "字体嵌入", "当前文件不是可直接解析的 .pptx，无法确认字体嵌入状态。", string.Empty));
            }
        }

        /// <summary>
        /// Makes one pass over the flattened shapes, gathering font names and offending shape
        /// references. It then emits one row per enabled rule. Example lists are capped at eight
        /// entries each through AddLimited, so large slides do not flood the details.
        /// </summary>
        private static void AnalyzeShapeRules(IReadOnlyList<Shape> shapes, JournalTemplate journal, SubmissionPreflightReport report)
        {
            if (shapes == null || shapes.Count == 0 || journal == null)
            {
                return;
            }

            // Font names are compared without regard to case, so "Arial" and "arial" count as one
            // font in the consistency check.
            var fontNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var smallText = new List<string>();
            var thinLines = new List<string>();
            var shadowShapes = new List<string>();
            var threeDShapes = new List<string>();
            var gradientShapes = new List<string>();

            foreach (var shape in shapes)
            {
                if (shape == null) continue;
                // The text and line collectors apply the template thresholds themselves. They only
                // add to the lists, so their output matters only when the matching threshold row
                // is emitted below.
                CollectTextIssues(shape, journal, fontNames, smallText);
                CollectLineIssues(shape, journal, thinLines);
                // Each effect is only probed when the template forbids it, which avoids extra COM
                // calls on shapes when a rule is off.
                if (journal.ForbidShadowEffect && TryHasShadow(shape)) AddLimited(shadowShapes, ShapeRef(shape), 8);
                if (journal.Forbid3DEffect && TryHasThreeD(shape)) AddLimited(threeDShapes, ShapeRef(shape), 8);
                if (journal.ForbidGradientRainbow && TryHasGradientFill(shape)) AddLimited(gradientShapes, ShapeRef(shape), 8);
            }

            // Text below the minimum size is a Fail, while thin vector lines below are only a
            // Warn.
            if (journal.MinFontSizePt > 0)
            {
                if (smallText.Count > 0)
                {
                    report.Findings.Add(Mk(SubmissionPreflightSeverity.Fail, "字号", string.Format(CultureInfo.CurrentCulture, "发现小于模板最小字号 {0} pt 的文本。", journal.MinFontSizePt), string.Join("; ", smallText)));
                }
                else
                {
                    report.Findings.Add(Mk(SubmissionPreflightSeverity.Pass, "字号", "未发现明显小于模板阈值的文本。", string.Empty));
                }
            }

            if (journal.MinLineWidthPt > 0)
            {
                if (thinLines.Count > 0)
                {
                    report.Findings.Add(Mk(SubmissionPreflightSeverity.Warn, "线宽", string.Format(CultureInfo.CurrentCulture, "发现小于模板最小线宽 {0} pt 的线条。", journal.MinLineWidthPt), string.Join("; ", thinLines)));
                }
                else
                {
                    report.Findings.Add(Mk(SubmissionPreflightSeverity.Pass, "线宽", "未发现明显过细的线条。", string.Empty));
                }
            }

            if (journal.ForbidShadowEffect)
            {
                report.Findings.Add(Mk(shadowShapes.Count > 0 ? SubmissionPreflightSeverity.Warn : SubmissionPreflightSeverity.Pass, "阴影效果", shadowShapes.Count > 0 ? "检测到阴影效果。" : "未检测到阴影效果。", shadowShapes.Count > 0 ? string.Join("; ", shadowShapes) : string.Empty));
            }
            if (journal.Forbid3DEffect)
            {
                report.Findings.Add(Mk(threeDShapes.Count > 0 ? SubmissionPreflightSeverity.Warn : SubmissionPreflightSeverity.Pass, "3D 效果", threeDShapes.Count > 0 ? "检测到 3D 效果。" : "未检测到 3D 效果。", threeDShapes.Count > 0 ? string.Join("; ", threeDShapes) : string.Empty));
            }
            if (journal.ForbidGradientRainbow)
            {
                report.Findings.Add(Mk(gradientShapes.Count > 0 ? SubmissionPreflightSeverity.Warn : SubmissionPreflightSeverity.Pass, "渐变填充", gradientShapes.Count > 0 ? "检测到渐变填充，请确认是否符合期刊要求。" : "未检测到渐变填充。", gradientShapes.Count > 0 ? string.Join("; ", gradientShapes) : string.Empty));
            }

            // Font consistency runs last and is independent of the size and line rules above.
            if (!IsEnabled(journal.CheckFontConsistency))
            {
                return;
            }

            // Zero fonts also passes, with a note that nothing comparable was sampled rather than
            // a claim that fonts match.
            if (fontNames.Count <= 1)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Pass, "字体一致性", fontNames.Count == 0 ? "未采样到可比较的文本字体。" : "采样文本字体一致。", fontNames.Count == 0 ? string.Empty : fontNames.First()));
            }
            else
            {
                // Font names are sorted in the current culture so the detail list is stable across
                // runs.
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Warn, "字体一致性", "采样到多种字体，请确认是否符合期刊或课题组规范。", string.Join(", ", fontNames.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))));
            }
        }

        /// <summary>
        /// Estimates the thinnest stroke inside embedded bitmaps from their pixels and compares it
        /// with the template minimum line width, converted to millimetres. It runs only when that
        /// minimum is positive and the bitmap check is enabled.
        /// </summary>
        private static void AnalyzeBitmapStrokeWidths(Slide slide, JournalTemplate journal, SubmissionPreflightReport report)
        {
            if (slide == null || journal == null)
            {
                return;
            }

            if (journal.MinLineWidthPt <= 0 || !IsEnabled(journal.CheckBitmapStrokeWidth))
            {
                return;
            }

            // 1pt 线粗 ≈ 0.3528 mm；与期刊 MinLineWidthPt 比较。
            var mmThreshold = journal.MinLineWidthPt * (25.4 / 72.0);
            var pics = CollectTopLevelArrangeTargetPictures(slide);
            if (pics.Count == 0)
            {
                return;
            }

            var thinList = new List<string>();
            var skipped = 0;
            var analyzed = 0;
            foreach (var pic in pics)
            {
                // A null result means the image could not be binarized reliably and is skipped.
                // True means the estimate in mmEst is below the threshold, and false means it is
                // not.
                var ok = SubmissionBitmapStrokeWidthAnalyzer.TryAssessAgainstThresholdMm(pic, mmThreshold, out var mmEst);
                if (ok == null)
                {
                    skipped++;
                    continue;
                }

                analyzed++;
                if (ok.Value)
                {
                    // Unnamed pictures are identified by their shape Id so the detail still points
                    // at a specific shape.
                    var name = string.IsNullOrWhiteSpace(pic.Name) ? "Id " + pic.Id : pic.Name;
                    AddLimited(thinList, string.Format(CultureInfo.CurrentCulture, "第 {0} 页 «{1}» 约 {2:F3} mm（阈 {3:F3} mm）", slide.SlideIndex, name, mmEst, mmThreshold), 8);
                }
            }

            // Whenever pictures exist, exactly one row is added: Info if every picture was
            // skipped, Fail if any was too thin, otherwise Pass with a count of the skipped ones.
            if (analyzed == 0 && skipped > 0)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "嵌入位图线宽", string.Format(CultureInfo.CurrentCulture, "已对 {0} 张嵌入图尝试像素线宽估计，均无法可靠二值化（多为照片/渐变），已跳过。", pics.Count), "线稿类图更可靠；可在模板 JSON 中设 CheckBitmapStrokeWidth 为 false 关闭。"));
            }
            else if (thinList.Count > 0)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Fail, "嵌入位图线宽", string.Format(CultureInfo.CurrentCulture, "检测到最细笔触（估计值）低于期刊 MinLineWidthPt 对应约 {0:F3} mm。", mmThreshold), string.Join("; ", thinList)));
            }
            else if (analyzed > 0)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Pass, "嵌入位图线宽", string.Format(CultureInfo.CurrentCulture, "已对 {0} 张嵌入图做像素级估计，未见明显低于 {1:F3} mm。", analyzed, mmThreshold), skipped > 0 ? string.Format(CultureInfo.CurrentCulture, "另有 {0} 张因二值化不可靠已跳过。", skipped) : string.Empty));
            }
        }

        /// <summary>
        /// Runs the layout checks in sequence. Each one applies its own enable flags and can return
        /// early without affecting the others.
        /// </summary>
        private static void AnalyzeSlideLayoutRules(
            Slide slide,
            JournalTemplate journal,
            int journalWidthMode,
            SubmissionPreflightReport report)
        {
            if (slide == null || journal == null)
            {
                return;
            }

            AnalyzeTotalWidth(slide, journal, journalWidthMode, report);
            AnalyzeLabels(slide, journal, report);
            AnalyzeScaleBars(slide, journal, report);
            AnalyzeSubfigureSpacing(slide, journal, report);
        }

        private static void AnalyzeTotalWidth(
            Slide slide,
            JournalTemplate journal,
            int journalWidthMode,
            SubmissionPreflightReport report)
        {
            if (!IsEnabled(journal.CheckTotalWidth))
            {
                return;
            }

            var targetWidthCm = 0d;
            // Only modes 1 and 2 map to a column width. Any other mode, or a template width of
            // zero or less, leaves the target at zero and the check is skipped.
            if (journalWidthMode == 1)
            {
                targetWidthCm = journal.SingleColumnCm;
            }
            else if (journalWidthMode == 2)
            {
                targetWidthCm = journal.DoubleColumnCm;
            }

            if (targetWidthCm <= 0d)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "总宽", "当前未启用单栏/双栏宽度约束，跳过总宽检查。", string.Empty));
                return;
            }

            var pics = CollectTopLevelArrangeTargetPictures(slide);
            if (pics.Count == 0)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "总宽", "当前页未找到可参与组图检查的图片。", string.Empty));
                return;
            }

            // The width is measured from the leftmost picture edge to the rightmost right edge, so
            // gaps between pictures count toward the total.
            var left = pics.Min(p => (double)p.Left);
            var right = pics.Max(p => (double)p.Left + p.Width);
            var totalWidthCm = PointsToCm(right - left);
            var exceeded = new List<string>();
            // A 0.02 cm allowance absorbs rounding. Against an 8.5 cm column, 8.51 cm passes and
            // 8.53 cm fails.
            if (totalWidthCm > targetWidthCm + 0.02)
            {
                exceeded.Add(string.Format(CultureInfo.CurrentCulture, "第 {0} 页 {1:0.##} cm > {2:0.##} cm", slide.SlideIndex, totalWidthCm, targetWidthCm));
            }

            report.Findings.Add(Mk(exceeded.Count > 0 ? SubmissionPreflightSeverity.Fail : SubmissionPreflightSeverity.Pass, "总宽", exceeded.Count > 0 ? "当前页组图超过模板版心宽度。" : "当前页组图未超过模板版心宽度。", exceeded.Count > 0 ? string.Join("; ", exceeded) : string.Empty));
        }

        /// <summary>
        /// Matches each picture to the label shapes tagged with its Id. Missing labels and labels
        /// out of order are reported in separate rows, each controlled by its own flag.
        /// </summary>
        private static void AnalyzeLabels(Slide slide, JournalTemplate journal, SubmissionPreflightReport report)
        {
            var checkMissing = IsEnabled(journal.CheckMissingLabels);
            var checkSequence = IsEnabled(journal.CheckLabelSequence);
            if (!checkMissing && !checkSequence)
            {
                return;
            }

            var missing = new List<string>();
            var duplicate = new List<string>();
            var sequence = new List<string>();
            // The reading order fixes the expected numbering: the picture at position i is
            // expected to carry the label for i + 1.
            var pics = OrderPicturesRowMajorReadingOrder(CollectTopLevelArrangeTargetPictures(slide));
            if (pics.Count == 0)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "角标", "当前页未找到可检查角标的图片。", string.Empty));
                return;
            }

            var labelsByPic = CollectPluginLabelsByPictureId(slide);
            for (var i = 0; i < pics.Count; i++)
            {
                var pic = pics[i];
                // A picture with no label is skipped for the sequence comparison as well, so later
                // pictures still compare against their own positions.
                if (!labelsByPic.TryGetValue(pic.Id, out var matchedLabels) || matchedLabels.Count == 0)
                {
                    if (checkMissing)
                    {
                        AddLimited(missing, string.Format(CultureInfo.CurrentCulture, "第 {0} 页图片 {1}", slide.SlideIndex, pic.Name), 8);
                    }
                    continue;
                }

                // Duplicates are collected whether or not the sequence check is on, but they are
                // only reported inside the sequence row.
                if (matchedLabels.Count > 1)
                {
                    AddLimited(duplicate, string.Format(CultureInfo.CurrentCulture, "第 {0} 页图片 {1}", slide.SlideIndex, pic.Name), 8);
                }

                if (checkSequence)
                {
                    // Only the first matched label is compared. Its trimmed text must equal the
                    // expected text exactly, including case.
                    var actualText = SafeGetShapeText(matchedLabels[0]).Trim();
                    var prefix = BuildExpectedLabelText(journal, i + 1);
                    if (!string.Equals(actualText, prefix, StringComparison.Ordinal))
                    {
                        AddLimited(sequence, string.Format(CultureInfo.CurrentCulture, "第 {0} 页 {1}: 实际 {2}, 期望 {3}", slide.SlideIndex, pic.Name, actualText, prefix), 8);
                    }
                }
            }

            if (checkMissing)
            {
                report.Findings.Add(Mk(missing.Count > 0 ? SubmissionPreflightSeverity.Warn : SubmissionPreflightSeverity.Pass, "角标缺失", missing.Count > 0 ? "存在未补角标的图片。" : "未发现缺失角标的图片。", missing.Count > 0 ? string.Join("; ", missing) : string.Empty));
            }
            if (checkSequence)
            {
                var detail = new List<string>();
                if (duplicate.Count > 0) detail.Add("重复关联: " + string.Join("; ", duplicate));
                if (sequence.Count > 0) detail.Add("顺序不符: " + string.Join("; ", sequence));
                report.Findings.Add(Mk(detail.Count > 0 ? SubmissionPreflightSeverity.Warn : SubmissionPreflightSeverity.Pass, "角标顺序", detail.Count > 0 ? "角标编号或顺序与当前模板不一致。" : "角标顺序与当前模板一致。", detail.Count > 0 ? string.Join(" | ", detail) : string.Empty));
            }
        }

        /// <summary>
        /// Checks two things: whether a required scale bar is missing (Fail) and whether only some
        /// pictures carry one (Warn). The check stops early when neither rule is on.
        /// </summary>
        private static void AnalyzeScaleBars(Slide slide, JournalTemplate journal, SubmissionPreflightReport report)
        {
            var checkScaleBar = IsEnabled(journal.CheckScaleBarConsistency);
            if (!journal.RequireScaleBar && !checkScaleBar)
            {
                return;
            }

            var missing = new List<string>();
            var inconsistent = new List<string>();
            var pics = CollectTopLevelArrangeTargetPictures(slide);
            if (pics.Count == 0)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "比例尺", "当前页未找到可检查比例尺的图片。", string.Empty));
                return;
            }

            var withScaleBarCount = 0;
            foreach (var pic in pics)
            {
                // A picture counts as having a scale bar when at least one top-level decoration is
                // linked to its Id.
                var list = QuickScaleBarService.GetTopLevelQuickScaleDecorationsForPictureId(slide, pic.Id);
                if (list != null && list.Count > 0)
                {
                    withScaleBarCount++;
                }
                else if (journal.RequireScaleBar)
                {
                    AddLimited(missing, string.Format(CultureInfo.CurrentCulture, "第 {0} 页图片 {1}", slide.SlideIndex, pic.Name), 8);
                }
            }

            // Only a partial set counts as inconsistent. For example, 2 of 3 pictures with scale
            // bars is flagged, while 0 of 3 or 3 of 3 is not.
            if (checkScaleBar && withScaleBarCount > 0 && withScaleBarCount < pics.Count)
            {
                AddLimited(inconsistent, string.Format(CultureInfo.CurrentCulture, "第 {0} 页 {1}/{2} 张图片带比例尺", slide.SlideIndex, withScaleBarCount, pics.Count), 8);
            }

            if (journal.RequireScaleBar)
            {
                report.Findings.Add(Mk(missing.Count > 0 ? SubmissionPreflightSeverity.Fail : SubmissionPreflightSeverity.Pass, "比例尺缺失", missing.Count > 0 ? "模板要求比例尺，但有图片未检测到比例尺。" : "模板要求比例尺，当前页图片均已检测到。", missing.Count > 0 ? string.Join("; ", missing) : string.Empty));
            }
            if (checkScaleBar)
            {
                report.Findings.Add(Mk(inconsistent.Count > 0 ? SubmissionPreflightSeverity.Warn : SubmissionPreflightSeverity.Pass, "比例尺一致性", inconsistent.Count > 0 ? "当前页存在图片比例尺有无不一致的情况。" : "当前页未发现明显的比例尺有无不一致。", inconsistent.Count > 0 ? string.Join("; ", inconsistent) : string.Empty));
            }
        }

        /// <summary>
        /// Indexes top-level label shapes by the picture Id stored in their tags. Only shapes
        /// tagged as labels with value "1" and a picture Id that parses as an integer are kept.
        /// Several labels may share one Id; they are listed in the order they are visited.
        /// </summary>
        private static Dictionary<int, List<Shape>> CollectPluginLabelsByPictureId(Slide slide)
        {
            var result = new Dictionary<int, List<Shape>>();
            if (slide == null) return result;
            // COM shape collections are 1-based, so the loop runs from 1 through Count inclusive.
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                var shape = slide.Shapes[i];
                if (!string.Equals(GetTagValue(shape, "EVNERIA_LABEL"), "1", StringComparison.Ordinal))
                {
                    continue;
                }
                // The Id is parsed with the invariant culture so a tag written on one locale reads
                // the same on another. Tags that do not parse are ignored.
                if (!int.TryParse(GetTagValue(shape, "EVNERIA_PIC_ID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
                {
                    continue;
                }
                if (!result.TryGetValue(pid, out var list))
                {
                    list = new List<Shape>();
                    result[pid] = list;
                }
                list.Add(shape);
            }
            return result;
        }

        // 检查用顶层图，不下钻组合。
        private static List<Shape> CollectTopLevelArrangeTargetPictures(Slide slide)
        {
            var list = new List<Shape>();
            if (slide == null) return list;
            // Each layout analyzer calls this separately, so the slide's top-level shapes are
            // walked again for every check.
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                var sh = slide.Shapes[i];
                if (ShapePictureHelper.IsArrangeTargetPicture(sh))
                {
                    list.Add(sh);
                }
            }
            return list;
        }
    }
}
