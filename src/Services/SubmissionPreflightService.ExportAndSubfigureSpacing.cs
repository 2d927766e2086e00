/*
 * Checks a slide and its export settings against a journal template and appends Pass, Warn, Fail
 * or Info findings to the shared report through Mk. It compares export DPI, matches export format
 * names and probes the saved .pptx archive for embedded fonts. It builds expected subfigure label
 * text and orders pictures by reading position. The subfigure spacing check takes gaps in
 * millimetres from SubmissionSubfigureGapAnalyzer.Scan, tests how even they are and how close they
 * are to the template's column and row spacing, and writes one summary finding. PowerPoint interop
 * reads are wrapped in try/catch, so a failed COM call gives false or null instead of stopping the
 * check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    /// <summary>
    /// 投稿前自检：依据期刊模板（标签/导出 DPI/子图间距等）与当前演示文稿做启发式与规则式检查。
    /// </summary>
    internal static partial class SubmissionPreflightService
    {
        /// <summary>
        /// Reads Fill through late binding, so any exception from a shape whose fill cannot be read
        /// is caught and reported as no gradient; a gradient counts only when the fill is both
        /// visible and of type MsoFillGradient.
        /// </summary>
        private static bool TryHasGradientFill(Shape shape)
        {
            try
            {
                dynamic target = shape;
                return target.Fill != null &&
                       (int)target.Fill.Visible == MsoTrue &&
                       (int)target.Fill.Type == MsoFillGradient;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A requiredDpi of zero or less means the template sets no threshold, so no row is added
        /// at all.
        /// </summary>
        private static void AddDpiRow(SubmissionPreflightReport report, string label, int requiredDpi, int exportDpi)
        {
            if (requiredDpi <= 0)
            {
                return;
            }

            // Allows a one-DPI shortfall: with required 300, an export at 299 passes (299 + 1 >=
            // 300) but 298 fails.
            const int tolerance = 1;
            if (exportDpi + tolerance >= requiredDpi)
            {
                report.Findings.Add(Mk(
                    SubmissionPreflightSeverity.Pass,
                    label,
                    string.Format(CultureInfo.CurrentCulture, "当前导出 DPI {0} 满足模板阈值 {1}。", exportDpi, requiredDpi),
                    string.Empty));
            }
            else
            {
                report.Findings.Add(Mk(
                    SubmissionPreflightSeverity.Fail,
                    label,
                    string.Format(CultureInfo.CurrentCulture, "当前导出 DPI {0} 低于模板阈值 {1}。", exportDpi, requiredDpi),
                    "请提高默认导出 DPI，或改用符合要求的导出流程。"));
            }
        }

        /// <summary>
        /// Returns true as soon as any non-blank entry matches one of the format's aliases; null
        /// entries count as blank, and an empty allowed list always gives false.
        /// </summary>
        private static bool ExportFormatAllowedByJournal(IReadOnlyList<string> allowed, SlideCompositeExportFormat format, string label)
        {
            var aliases = ExportFormatAliases(format, label);
            foreach (var item in allowed)
            {
                var trimmed = (item ?? string.Empty).Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                // The alias set uses OrdinalIgnoreCase, so "PNG", "png" and "Png" all match the
                // same entry.
                if (aliases.Contains(trimmed))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the names a journal may use for a format: the trimmed display label plus the
        /// usual file extensions, such as both jpg and jpeg, or both tif and tiff.
        /// </summary>
        private static HashSet<string> ExportFormatAliases(SlideCompositeExportFormat format, string label)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(label))
            {
                set.Add(label.Trim());
            }

            // A format with no case here adds no extension, so the set holds only the label, or
            // nothing at all if the label is blank.
            switch (format)
            {
                case SlideCompositeExportFormat.Png:
                    set.Add("png");
                    break;
                case SlideCompositeExportFormat.Jpeg:
                    set.Add("jpg");
                    set.Add("jpeg");
                    break;
                case SlideCompositeExportFormat.Tiff:
                    set.Add("tif");
                    set.Add("tiff");
                    break;
                case SlideCompositeExportFormat.Bmp:
                    set.Add("bmp");
                    break;
                case SlideCompositeExportFormat.Gif:
                    set.Add("gif");
                    break;
                case SlideCompositeExportFormat.Emf:
                    set.Add("emf");
                    break;
                case SlideCompositeExportFormat.Wmf:
                    set.Add("wmf");
                    break;
                case SlideCompositeExportFormat.Pdf:
                    set.Add("pdf");
                    break;
                case SlideCompositeExportFormat.Svg:
                    set.Add("svg");
                    break;
            }

            return set;
        }

        /// <summary>
        /// Only these five bitmap formats count as raster; EMF, WMF, PDF, SVG and any other value
        /// return false.
        /// </summary>
        private static bool IsRasterSlideExportFormat(SlideCompositeExportFormat format)
        {
            return format == SlideCompositeExportFormat.Png
                   || format == SlideCompositeExportFormat.Jpeg
                   || format == SlideCompositeExportFormat.Tiff
                   || format == SlideCompositeExportFormat.Bmp
                   || format == SlideCompositeExportFormat.Gif;
        }

        /// <summary>
        /// Three-valued result: null when the path is blank, is not a .pptx, or the zip cannot be
        /// opened; true when any entry lies under ppt/fonts/; false otherwise. The archive is read
        /// from disk, so it reflects the last saved file.
        /// </summary>
        private static bool? TryDetectPptxFontFolder(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !path.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                using var archive = ZipFile.OpenRead(path);
                return archive.Entries.Any(e => e.FullName.StartsWith("ppt/fonts/", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gives null for a missing presentation, a blank FullName, or an exception while reading
        /// it.
        /// </summary>
        private static string? TryGetPresentationPath(Presentation? presentation)
        {
            if (presentation == null)
            {
                return null;
            }

            try
            {
                var path = presentation.FullName;
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
            catch
            {
                return null;
            }
        }

        private static Slide? TryGetCurrentSlide(Microsoft.Office.Interop.PowerPoint.Application? app)
        {
            try
            {
                // The "as Slide" cast also yields null when the active view exposes something
                // other than a slide.
                return app?.ActiveWindow?.View?.Slide as Slide;
            }
            catch
            {
                return null;
            }
        }

        private static string BuildExpectedLabelText(JournalTemplate journal, int index)
        {
            var prefix = journal?.LabelPrefix ?? string.Empty;
            var suffix = journal?.LabelSuffix ?? string.Empty;
            // Upper case is the default; only a LabelCase that trims to "lower", in any casing,
            // switches it off. A null journal gives no prefix, no suffix and upper case.
            var lower = journal != null &&
                        string.Equals((journal.LabelCase ?? string.Empty).Trim(), "lower", StringComparison.OrdinalIgnoreCase);
            var letter = LabelTextFormatting.LetterSequenceFromIndex(index, !lower);
            return prefix + letter + suffix;
        }

        /// <summary>与页面排版一致的阅读顺序：自上而下分行，每行自左而右。</summary>
        private static List<Shape> OrderPicturesRowMajorReadingOrder(IReadOnlyList<Shape> pictures)
        {
            // Null entries are dropped first; zero or one picture is returned as it is, without
            // grouping into rows.
            var list = (pictures ?? Array.Empty<Shape>()).Where(p => p != null).ToList();
            if (list.Count <= 1)
            {
                return list;
            }

            var rows = GroupPicturesIntoReadingOrderRows(list);
            var ordered = new List<Shape>();
            for (var r = 0; r < rows.Count; r++)
            {
                // Rows keep the order GroupPicturesIntoReadingOrderRows returns. Inside a row
                // pictures are sorted by Left, and because OrderBy is stable, pictures with equal
                // Left keep their input order.
                ordered.AddRange(rows[r].OrderBy(p => p.Left));
            }

            return ordered;
        }

        /// <summary>
        /// 相邻子图间距：用几何净距检查均匀性，并与模板列距/行距对齐检查。
        /// </summary>
        private static void AnalyzeSubfigureSpacing(Slide slide, JournalTemplate? journal, SubmissionPreflightReport report)
        {
            // Runs only when a journal is present and its CheckSubfigureSpacing option is enabled.
            if (journal == null || !IsEnabled(journal.CheckSubfigureSpacing))
            {
                return;
            }

            var pictures = CollectTopLevelArrangeTargetPictures(slide);
            if (pictures.Count < 2)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "子图间距", "少于两张可排列图片，无法进行列距/行距推断；任意摆放多张图时再检。", string.Empty));
                return;
            }

            var scan = SubmissionSubfigureGapAnalyzer.Scan(slide, pictures);
            var templateCol = journal.ResolvedColumnSpacingMm;
            var templateRow = journal.ResolvedRowSpacingMm;
            // Template spacings of 1e-6 mm or less, including zero and negative values, count as
            // not set and turn off that direction's template comparison.
            var hasCol = templateCol > 1e-6;
            var hasRow = templateRow > 1e-6;

            // 子图列距/行距的公差按模板值的比例放宽，但有绝对下限。
            var hTol = hasCol ? Math.Max(0.35, templateCol * 0.13) : 0;
            // Example: a row spacing of 2 mm gives max(0.35, 0.26) = 0.35 mm, while 5 mm gives
            // 0.65 mm.
            var vTol = hasRow ? Math.Max(0.35, templateRow * 0.13) : 0;
            // Reference spacing used only when no gaps were sampled: the mean of column and row
            // spacing when both are set, one of them when only one is set, and -1 when neither is.
            double templateMm = -1;
            if (hasCol && hasRow)
            {
                templateMm = (templateCol + templateRow) / 2.0;
            } else if (hasCol)
            {
                templateMm = templateCol;
            } else if (hasRow)
            {
                templateMm = templateRow;
            }

            var median = ComputeMedianGapMm(scan.HorizontalGapsMm, scan.VerticalGapsMm, hasCol || hasRow ? templateMm : -1);
            // The evenness tolerance is 14% of the median gap, but never below 0.5 mm: a median of
            // 3 mm gives 0.42, raised to 0.5, and a median of 5 mm gives 0.7.
            var spreadTolMm = Math.Max(0.5, median > 1e-6 ? median * 0.14 : 0.5);

            var issues = new List<string>();
            SubmissionPreflightSeverity severity = SubmissionPreflightSeverity.Pass;
            // Captures severity so each failing check can raise it; it only ever moves to Warn,
            // never to Fail.
            void BumpWarn()
            {
                severity = SubmissionPreflightSeverity.Warn;
            }

            foreach (var notes in scan.OverlapNotesDistinct())
            {
                AddLimited(issues, "几何: " + notes, 6);
            }

            // Any overlap note alone is enough to warn, even when every gap is in tolerance.
            if (scan.OverlapNotesDistinct().Count > 0)
            {
                BumpWarn();
            }

            // Evenness needs at least two samples. Example: gaps 2.0, 2.3 and 3.1 mm give a median
            // of 2.3, so the tolerance is 0.5, and the spread of 1.1 mm warns.
            if (scan.HorizontalGapsMm.Count >= 2)
            {
                var spread = scan.HorizontalGapsMm.Max() - scan.HorizontalGapsMm.Min();
                if (spread > spreadTolMm + 1e-9)
                {
                    BumpWarn();
                    AddLimited(
                        issues,
                        string.Format(
                            CultureInfo.CurrentCulture,
                            "水平净距不均匀: 极差 {0:F2} mm（容差约 ≤{1:F2} mm）；采样 {2} 处 — {3}",
                            spread,
                            spreadTolMm,
                            scan.HorizontalGapsMm.Count,
                            FormatMmList(scan.HorizontalGapsMm)),
                        8);
                }
            }

            if (scan.VerticalGapsMm.Count >= 2)
            {
                // Uses the same tolerance as the horizontal check, taken from the median of the
                // horizontal and vertical gaps together.
                var spread = scan.VerticalGapsMm.Max() - scan.VerticalGapsMm.Min();
                if (spread > spreadTolMm + 1e-9)
                {
                    BumpWarn();
                    AddLimited(
                        issues,
                        string.Format(
                            CultureInfo.CurrentCulture,
                            "垂直净距不均匀: 极差 {0:F2} mm（容差约 ≤{1:F2} mm）；采样 {2} 处 — {3}",
                            spread,
                            spreadTolMm,
                            scan.VerticalGapsMm.Count,
                            FormatMmList(scan.VerticalGapsMm)),
                        8);
                }
            }

            if (hasCol)
            {
                // Each NaN-free gap is checked on its own, so each deviating gap adds its own
                // issue. Example: column 5 mm, tolerance 0.65, a gap of 4.2 mm is 0.8 off and
                // warns.
                foreach (var g in scan.HorizontalGapsMm.Where(x => !double.IsNaN(x)))
                {
                    if (Math.Abs(g - templateCol) > hTol + 1e-9)
                    {
                        BumpWarn();
                        AddLimited(
                            issues,
                            string.Format(
                                CultureInfo.CurrentCulture,
                                "水平一处 {0:F2} mm 与期刊列距 {1:F2} mm（容差 ±{2:F2} mm）偏差",
                                g,
                                templateCol,
                                hTol),
                            8);
                    }
                }
            }

            if (hasRow)
            {
                foreach (var g in scan.VerticalGapsMm.Where(x => !double.IsNaN(x)))
                {
                    if (Math.Abs(g - templateRow) > vTol + 1e-9)
                    {
                        BumpWarn();
                        AddLimited(
                            issues,
                            string.Format(
                                CultureInfo.CurrentCulture,
                                "垂直一处 {0:F2} mm 与期刊行距 {1:F2} mm（容差 ±{2:F2} mm）偏差",
                                g,
                                templateRow,
                                vTol),
                            8);
                    }
                }
            }

            // The summary is built here so the Info result below can carry it as well.
            var summary = FormatSampleSummary(scan);

            // Nothing sampled and no overlaps means there is no evidence either way, so an Info
            // finding is written in place of Pass.
            if (scan.HorizontalGapsMm.Count == 0 && scan.VerticalGapsMm.Count == 0 && scan.OverlapNotesDistinct().Count == 0)
            {
                report.Findings.Add(Mk(SubmissionPreflightSeverity.Info, "子图间距", "未能从当前几何关系采样到相邻净距（或仅单边）；可忽略或核对排版意图。", summary));
                return;
            }

            if (severity == SubmissionPreflightSeverity.Pass && issues.Count == 0)
            {
                var tail = string.Empty;
                if (hasCol && hasRow)
                {
                    // Template values in this tail use InvariantCulture, so the decimal point does
                    // not change with the user's locale.
                    tail = string.Format(
                        CultureInfo.InvariantCulture,
                        " 模板列距 {0:F2} mm（±约 {1:F2} mm）、行距 {2:F2} mm（±约 {3:F2} mm）。",
                        templateCol, hTol, templateRow, vTol);
                } else if (hasCol)
                {
                    tail = string.Format(
                        CultureInfo.InvariantCulture,
                        " 模板列距 {0:F2} mm（±约 {1:F2} mm）。",
                        templateCol, hTol);
                } else if (hasRow)
                {
                    tail = string.Format(
                        CultureInfo.InvariantCulture,
                        " 模板行距 {0:F2} mm（±约 {1:F2} mm）。",
                        templateRow, vTol);
                }

                report.Findings.Add(Mk(
                    SubmissionPreflightSeverity.Pass,
                    "子图间距",
                    string.Format(
                        CultureInfo.CurrentCulture,
                        "列距/行距推断{0}",
                        (hasCol || hasRow) ? "未见明显不均匀，且在模板间距容差范围内。" : "未见明显不均匀。"),
                    summary + tail));
            }
            else
            {
                // Every path that adds an issue also calls BumpWarn, so this finding is reported
                // at Warn with the summary followed by the issues joined by " | ".
                report.Findings.Add(Mk(
                    severity,
                    "子图间距",
                    "推断的相邻净距存在重叠风险、或与同类间距不一致或与期刊子图间距不符，请核对。",
                    summary + " " + string.Join(" | ", issues)));
            }
        }

        private static string FormatMmList(List<double> mm)
        {
            if (mm == null || mm.Count == 0)
            {
                return string.Empty;
            }

            // Formats each value with two decimals in InvariantCulture; a null or empty list gives
            // an empty string.
            return string.Join(", ", mm.ConvertAll(v => string.Format(CultureInfo.InvariantCulture, "{0:F2}", v)));
        }

        /// <summary>
        /// Merges the horizontal and vertical gaps, leaving out NaN values, and takes the element
        /// at index Count / 2 after sorting. For an even count that is the upper middle: [1, 2, 3,
        /// 4] gives 3.
        /// </summary>
        private static double ComputeMedianGapMm(List<double> h, List<double> v, double templateMm)
        {
            var all = new List<double>();
            if (h != null)
            {
                all.AddRange(h.Where(x => !double.IsNaN(x)));
            }

            if (v != null)
            {
                all.AddRange(v.Where(x => !double.IsNaN(x)));
            }

            if (all.Count > 0)
            {
                all.Sort();
                return all[all.Count / 2];
            }

            // With no samples it falls back to the template spacing when that is positive, and
            // otherwise to 3.0 mm.
            return templateMm > 1e-9 ? templateMm : 3.0;
        }

        /// <summary>
        /// Leaves out a direction that has no samples and joins the rest with "; ", so a scan with
        /// no gaps gives an empty summary.
        /// </summary>
        private static string FormatSampleSummary(SubfigureGapScanResult scan)
        {
            var parts = new List<string>();
            if (scan.HorizontalGapsMm.Count > 0)
            {
                parts.Add(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        "水平 {0} 处(mm): [{1}]",
                        scan.HorizontalGapsMm.Count,
                        FormatMmList(scan.HorizontalGapsMm)));
            }

            if (scan.VerticalGapsMm.Count > 0)
            {
                parts.Add(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        "垂直 {0} 处(mm): [{1}]",
                        scan.VerticalGapsMm.Count,
                        FormatMmList(scan.VerticalGapsMm)));
            }

            return string.Join("; ", parts);
        }
    }
}
