/*
 * Finds the shapes in the current PowerPoint selection, filters them with predicates such as
 * HasEditableText and IsLineLikeShape, and then either reselects the matches or batch-sets font
 * name, font size or line weight. Each batch edit calls
 * GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation once before its first
 * change. A heuristic flattens groups and counts editable-text, path/line and metafile shapes to
 * guess whether text was converted to outlines. The guess feeds both a message box and submission
 * preflight. The preflight runs four checks in a fixed order (group state, outlining, font size,
 * line width), and each one appends findings to the one shared report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointApplication = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services;

/// <summary>Origin 科研图专用：选中同类、打散图文同缩避让、改字体/线宽、轮廓化预警。</summary>
internal static partial class OriginVectorToolsService
{
    /// <summary>
    /// Raw integer forms of Office enumeration values (shape types, tri-state true, solid fill),
    /// kept as plain ints so COM properties can be compared without enum casts.
    /// </summary>
    private const int MsoGroupType = 6;
    private const int MsoLineType = 9;
    private const int MsoFreeformType = 5;
    private const int MsoAutoShapeType = 1;
    private const int MsoTextBoxType = 17;
    private const int MsoTrue = -1;
    private const int MsoTriStateTrue = -1;
    private const int MsoFillSolid = 1;
    private const string TagGroupScaleFont = "EVNERIA_GROUPSCALE_FONT";
    private const int MaxPreflightDetailItems = 10;

    /// <summary>按类型选中当前选区内同类形状。</summary>
    public static int SelectByKind(PowerPointApplication app, OriginSelectKind kind, out int matchedCount)
    {
        // Zeroed up front, so the out value stays 0 on every path except a successful match.
        matchedCount = 0;
        if (app == null || app.ActiveWindow?.View?.Slide == null)
        {
            throw new InvalidOperationException("请先打开幻灯片并选中 Origin 图或组合。");
        }

        var pool = CollectShapesInSelectionScope(app);
        if (pool.Count == 0)
        {
            throw new InvalidOperationException("请先在幻灯片上选中一个组合或若干形状。");
        }

        // Any kind not listed falls to the default arm, which selects the whole pool unfiltered.
        var matched = kind switch
        {
            OriginSelectKind.TextOnly => pool.Where(HasEditableText).ToList(),
            OriginSelectKind.LinesOnly => pool.Where(IsLineLikeShape).ToList(),
            OriginSelectKind.SameFillColor => SelectBySameFillColor(pool),
            OriginSelectKind.SameLineColor => SelectBySameLineColor(pool),
            _ => pool
        };

        if (matched.Count == 0)
        {
            throw new InvalidOperationException("当前范围内没有符合条件的形状。");
        }

        matchedCount = matched.Count;
        // The return value is what the selection actually holds after applying it, which can be
        // fewer than matchedCount. If that count comes back 0, for example 5 matched but 0
        // reported, the method returns 5 instead.
        SmartSelectionService.ApplySelectionToShapes(app, matched, true);
        var kept = SmartSelectionService.CountCurrentSelectionShapes(app);
        return kept > 0 ? kept : matchedCount;
    }

    /// <summary>将选区内可编辑文本统一为指定字体（不拆图文组合）。</summary>
    public static int ApplyFontToTextInSelection(PowerPointApplication app, string fontName)
    {
        // The font name is checked before the application state, so a blank name fails even when
        // no slide is open.
        if (string.IsNullOrWhiteSpace(fontName))
        {
            throw new InvalidOperationException("请指定字体名称。");
        }

        if (app == null || app.ActiveWindow?.View?.Slide == null)
        {
            throw new InvalidOperationException("请先打开幻灯片并选中范围。");
        }

        var targets = CollectShapesInSelectionScope(app).Where(HasEditableText).ToList();
        if (targets.Count == 0)
        {
            throw new InvalidOperationException("当前范围内没有可编辑文本（可能已轮廓化）。");
        }

        // Invoked once before the loop rather than per shape.
        GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
        var updated = 0;
        foreach (var shape in targets)
        {
            // Shapes whose set attempt returns false are left out, so the result can be smaller
            // than targets.Count.
            if (TrySetShapeFontName(shape, fontName.Trim()))
            {
                updated++;
            }
        }

        return updated;
    }

    /// <summary>检查当前页文字是否疑似轮廓化。</summary>
    public static OutlinedTextReport AnalyzeOutlinedTextOnSlide(Slide slide)
    {
        if (slide == null)
        {
            return new OutlinedTextReport { Summary = "无幻灯片。" };
        }

        // Slide.Shapes is a 1-based COM collection, and each top-level shape is expanded through
        // FlattenShape into the list.
        var shapes = new List<Shape>();
        try
        {
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                FlattenShape(slide.Shapes[i], shapes);
            }
        }
        catch
        {
        }

        // The empty catch means a COM failure partway through stops collection, and the analysis
        // then runs on whatever shapes were gathered before the failure.
        return AnalyzeOutlinedTextOnShapes(shapes);
    }

    /// <summary>检查选区形状集合是否疑似轮廓化。</summary>
    public static OutlinedTextReport AnalyzeOutlinedTextOnShapes(IEnumerable<Shape> shapes)
    {
        var report = new OutlinedTextReport();
        var flat = new List<Shape>();
        if (shapes != null)
        {
            foreach (var shape in shapes)
            {
                FlattenShape(shape, flat);
            }
        }

        // The checks run in priority order: metafile, then editable text, then path-like. Each
        // shape is counted at most once, and shapes that match none of the checks are ignored.
        foreach (var shape in flat)
        {
            if (IsMetafilePicture(shape))
            {
                report.MetafileShapeCount++;
                continue;
            }

            if (HasEditableText(shape))
            {
                report.EditableTextShapeCount++;
                continue;
            }

            if (IsLineLikeShape(shape) || IsPathLikeWithoutText(shape))
            {
                report.PathLikeShapeCount++;
            }
        }

        // Full outlining needs zero editable text plus either a metafile or more than 8 path
        // shapes. With 0 text and 9 paths the flag is set; with 0 text, 8 paths and no metafile it
        // is not.
        report.LikelyFullyOutlined = report.EditableTextShapeCount == 0
                                     && (report.PathLikeShapeCount > 8 || report.MetafileShapeCount > 0);
        // Partial outlining needs 1 to 4 text shapes and more than three paths per text shape.
        // With 2 text shapes and 7 paths (7 > 6) the flag is true. With 5 or more text shapes it
        // is never flagged.
        report.LikelyPartiallyOutlined = report.EditableTextShapeCount > 0
                                         && report.EditableTextShapeCount < 5
                                         && report.PathLikeShapeCount > report.EditableTextShapeCount * 3;

        var sb = new StringBuilder();
        sb.AppendFormat(CultureInfo.CurrentCulture, "可编辑文本 {0} 个，路径/线条类 {1} 个，未打散图元 {2} 个。",
            report.EditableTextShapeCount, report.PathLikeShapeCount, report.MetafileShapeCount);
        // When neither flag is set and no editable text exists, the summary holds only the counts
        // sentence.
        if (report.LikelyFullyOutlined)
        {
            sb.Append(" 疑似整图文字已轮廓化，轴标签可能无法在 PPT 中改字或图文同缩。");
        }
        else if (report.LikelyPartiallyOutlined)
        {
            sb.Append(" 疑似部分文字已转为路径，请核对轴标题/图例是否仍可编辑。");
        }
        else if (report.EditableTextShapeCount > 0)
        {
            sb.Append(" 多数文字仍可编辑，适合打散导入与图文同缩。");
        }

        report.Summary = sb.ToString();
        return report;
    }

    /// <summary>批量设置选区内线条形状线宽（pt）。</summary>
    public static int ApplyLineWidthToLinesInSelection(PowerPointApplication app, float weightPt)
    {
        // The width is checked before the application state, matching the order used in the font
        // methods.
        if (weightPt <= 0)
        {
            throw new InvalidOperationException("线宽须大于 0。");
        }

        if (app == null || app.ActiveWindow?.View?.Slide == null)
        {
            throw new InvalidOperationException("请先打开幻灯片并选中范围。");
        }

        // Only shapes passing IsLineLikeShape are touched, so fills and text frames keep their
        // outline weight.
        var targets = CollectShapesInSelectionScope(app).Where(IsLineLikeShape).ToList();
        if (targets.Count == 0)
        {
            throw new InvalidOperationException("当前范围内没有线条类形状。");
        }

        GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
        var updated = 0;
        foreach (var shape in targets)
        {
            // The count includes only shapes whose weight was set successfully.
            if (TrySetLineWeight(shape, weightPt))
            {
                updated++;
            }
        }

        return updated;
    }

    /// <summary>批量设置选区内可编辑文本字号。</summary>
    public static int ApplyFontSizeToTextInSelection(PowerPointApplication app, float sizePt)
    {
        // Zero or negative sizes are rejected before any shape is examined.
        if (sizePt <= 0)
        {
            throw new InvalidOperationException("字号须大于 0。");
        }

        if (app == null || app.ActiveWindow?.View?.Slide == null)
        {
            throw new InvalidOperationException("请先打开幻灯片并选中范围。");
        }

        var targets = CollectShapesInSelectionScope(app).Where(HasEditableText).ToList();
        if (targets.Count == 0)
        {
            throw new InvalidOperationException("当前范围内没有可编辑文本。");
        }

        GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
        var updated = 0;
        foreach (var shape in targets)
        {
            // Each shape gets the same absolute size rather than a scaled one, so differing sizes
            // become equal.
            if (TrySetShapeFontSize(shape, sizePt))
            {
                updated++;
            }
        }

        return updated;
    }

    /// <summary>活动页轮廓化检查弹窗。</summary>
    public static void ShowOutlinedTextCheckDialog(PowerPointApplication app)
    {
        // The pattern match both null-checks the chain and casts the view's slide in a single
        // step.
        if (!(app?.ActiveWindow?.View?.Slide is Slide slide))
        {
            MessageBox.Show("请先打开幻灯片。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var report = AnalyzeOutlinedTextOnSlide(slide);
        // The warning icon is chosen when either outline flag is set; otherwise an information
        // icon is shown.
        MessageBox.Show(
            report.Summary,
            "轮廓化文字检查",
            MessageBoxButtons.OK,
            report.LikelyFullyOutlined || report.LikelyPartiallyOutlined
                ? MessageBoxIcon.Warning
                : MessageBoxIcon.Information);
    }

    /// <summary>Origin / 科研图 投稿自检：图元、打散、轮廓化、字号与线宽阈值。</summary>
    public static void AppendOriginSubmissionPreflight(Slide slide, JournalTemplate journal, SubmissionPreflightReport report)
    {
        // A null slide or report returns silently, but a null journal is accepted, and the two
        // threshold checks then record "not configured" findings.
        if (slide == null || report == null)
        {
            return;
        }

        // This call order fixes the order of findings in the report: group state, outlining, font
        // size, line width.
        AppendGroupStatePreflight(slide, report);
        AppendOutlinePreflight(slide, report);
        AppendFontSizeThresholdPreflight(slide, journal, report);
        AppendLineWidthThresholdPreflight(slide, journal, report);
    }

    public static void AppendOutlinedTextPreflight(Slide slide, SubmissionPreflightReport report)
    {
        // Passing a null journal makes the font-size and line-width steps add Info findings
        // instead of comparing sizes.
        AppendOriginSubmissionPreflight(slide, null, report);
    }

    private static void AppendGroupStatePreflight(Slide slide, SubmissionPreflightReport report)
    {
        var metafileRefs = new List<string>();
        var unflattenedRefs = new List<string>();
        var groupedRefs = new List<string>();

        try
        {
            // Only top-level shapes are visited here, with no flattening, so groups nested inside
            // other groups are never inspected.
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                var shape = slide.Shapes[i];
                // Metafile pictures are recorded first and skip the group checks.
                if (IsMetafilePicture(shape))
                {
                    AddLimitedDetail(metafileRefs, PreflightShapeRef(shape));
                    continue;
                }

                if (!IsGroup(shape))
                {
                    continue;
                }

                // Tagged groups count as retained scale-together groups whether or not they
                // contain text.
                if (HasGroupScaleFontTag(shape))
                {
                    AddLimitedDetail(groupedRefs, PreflightShapeRef(shape));
                    continue;
                }

                // Untagged groups containing editable text are not recorded in any list.
                if (!GroupContainsEditableText(shape))
                {
                    AddLimitedDetail(unflattenedRefs, PreflightShapeRef(shape));
                }
            }
        }
        catch
        {
        }

        if (metafileRefs.Count > 0)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Fail,
                Category = "Origin·组合",
                Summary = string.Format(CultureInfo.CurrentCulture, "仍为 EMF/WMF 图元（{0} 个），未打散为可编辑元素。", metafileRefs.Count),
                Detail = string.Join("; ", metafileRefs)
            });
        }

        if (unflattenedRefs.Count > 0)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Warn,
                Category = "Origin·组合",
                Summary = string.Format(CultureInfo.CurrentCulture, "顶层组合内无可编辑文字（{0} 个），可能仍为导入图元或未打散。", unflattenedRefs.Count),
                Detail = string.Join("; ", unflattenedRefs)
            });
        }

        // Pass is reported only when tagged groups exist and no metafile or text-less group was
        // found. Tagged groups alongside other problems get Info instead.
        if (groupedRefs.Count > 0 && metafileRefs.Count == 0 && unflattenedRefs.Count == 0)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Pass,
                Category = "Origin·组合",
                Summary = string.Format(CultureInfo.CurrentCulture, "已打散并保留图文同缩组合（{0} 个），可拖拽外框同步字号。", groupedRefs.Count),
                Detail = string.Join("; ", groupedRefs)
            });
        }
        else if (groupedRefs.Count > 0)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Info,
                Category = "Origin·组合",
                Summary = string.Format(CultureInfo.CurrentCulture, "检测到 {0} 个图文同缩组合；请同时处理上方图元/未打散提示。", groupedRefs.Count),
                Detail = string.Join("; ", groupedRefs)
            });
        }
        else if (metafileRefs.Count == 0 && unflattenedRefs.Count == 0)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Info,
                Category = "Origin·组合",
                Summary = "当前页顶层未发现 EMF 图元或未打散组合。",
                Detail = "若 Origin 图嵌套在其他组合内，请展开后人工核对。"
            });
        }
    }

    private static void AppendOutlinePreflight(Slide slide, SubmissionPreflightReport report)
    {
        // Exactly one finding is added per call, with severity mapped from the flags: full is
        // Fail, partial is Warn, some text is Pass, anything else is Info.
        var outlined = AnalyzeOutlinedTextOnSlide(slide);
        if (outlined.LikelyFullyOutlined)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Fail,
                Category = "Origin·轮廓化",
                Summary = "疑似整图文字已轮廓化，轴标签/图例可能无法在 PPT 中改字。",
                Detail = outlined.Summary
            });
        }
        else if (outlined.LikelyPartiallyOutlined)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Warn,
                Category = "Origin·轮廓化",
                Summary = "疑似部分文字已转为路径，请核对轴标题与图例是否仍可编辑。",
                Detail = outlined.Summary
            });
        }
        else if (outlined.EditableTextShapeCount > 0)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Pass,
                Category = "Origin·轮廓化",
                Summary = "检测到可编辑文本，未明显轮廓化。",
                Detail = outlined.Summary
            });
        }
        else
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Info,
                Category = "Origin·轮廓化",
                Summary = "当前页未采样到可编辑文本或矢量内容，无法判断轮廓化。",
                Detail = outlined.Summary
            });
        }
    }

    private static void AppendFontSizeThresholdPreflight(Slide slide, JournalTemplate journal, SubmissionPreflightReport report)
    {
        // A threshold of zero or less is treated as not configured, so no shapes are checked.
        if (journal == null || journal.MinFontSizePt <= 0)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Info,
                Category = "Origin·字号",
                Summary = "未配置期刊最小字号阈值，跳过图内字号比对。",
                Detail = "可在期刊模板中设置 MinFontSizePt（图内最小字号）。"
            });
            return;
        }

        // Each entry in the returned list becomes one item of the Fail detail, and the list's
        // count is the reported number.
        var tooSmall = CollectFontSizesBelowThreshold(slide, journal.MinFontSizePt);
        if (tooSmall.Count > 0)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Fail,
                Category = "Origin·字号",
                Summary = string.Format(CultureInfo.CurrentCulture, "发现 {0} 处可编辑文本小于期刊阈值 {1} pt。", tooSmall.Count, journal.MinFontSizePt),
                Detail = string.Join("; ", tooSmall)
            });
        }
        else
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Pass,
                Category = "Origin·字号",
                Summary = string.Format(CultureInfo.CurrentCulture, "可编辑文本字号均不低于期刊阈值 {0} pt。", journal.MinFontSizePt),
                Detail = string.Empty
            });
        }
    }

    private static void AppendLineWidthThresholdPreflight(Slide slide, JournalTemplate journal, SubmissionPreflightReport report)
    {
        // As with font size, a non-positive minimum skips the comparison and only an Info finding
        // is added.
        if (journal == null || journal.MinLineWidthPt <= 0)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Info,
                Category = "Origin·线宽",
                Summary = "未配置期刊最小线宽阈值，跳过图内线宽比对。",
                Detail = "可在期刊模板中设置 MinLineWidthPt（最小线宽）。"
            });
            return;
        }

        // Lines thinner than the minimum are a Warn rather than the Fail used for small fonts. The
        // format 0.## prints 0.25 as "0.25" and 1.0 as "1".
        var tooThin = CollectLineWidthsBelowThreshold(slide, journal.MinLineWidthPt);
        if (tooThin.Count > 0)
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Warn,
                Category = "Origin·线宽",
                Summary = string.Format(CultureInfo.CurrentCulture, "发现 {0} 处线条细于期刊阈值 {1:0.##} pt。", tooThin.Count, journal.MinLineWidthPt),
                Detail = string.Join("; ", tooThin)
            });
        }
        else
        {
            report.Findings.Add(new SubmissionPreflightFinding
            {
                Severity = SubmissionPreflightSeverity.Pass,
                Category = "Origin·线宽",
                Summary = string.Format(CultureInfo.CurrentCulture, "采样线条均不低于期刊阈值 {0:0.##} pt。", journal.MinLineWidthPt),
                Detail = string.Empty
            });
        }
    }

    private static List<string> CollectFontSizesBelowThreshold(Slide slide, int minPt)
    {
        var tooSmall = new List<string>();
        // Unlike the group-state check, this step flattens the whole slide, so text nested inside
        // groups is compared too.
        foreach (var shape in FlattenSlideShapes(slide))
        {
            if (!HasEditableText(shape))
            {
                continue;
            }

            // TryAddFontBelow appends a description for each size below minPt into tooSmall.
            TryAddFontBelow(shape, minPt, tooSmall);
        }

        return tooSmall;
    }

}
