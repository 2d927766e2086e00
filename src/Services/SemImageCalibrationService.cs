using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using EVNERIA.UI;
using EVNERIA.UI.Wpf;
using ForeignPowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services;

/// <summary>
/// 扫描电镜示值条标定：在选中的图片上命中示值条 → 推断物理标度 → 插入可编辑 nm/px 标尺 + 写标签。
/// </summary>
internal static class SemImageCalibrationService
{
    /// <summary>
    /// Position and size in slide points, captured before the export enlargement;
    /// RestorePictureLayout writes all four values back so the picture ends where it started.
    /// </summary>
    private sealed class PictureLayoutSnapshot
    {
        public float Left;
        public float Top;
        public float Width;
        public float Height;
    }

    /// <summary>
    /// Shape-type numbers compared with the value GetShapeTypeInt reads through late binding: 9 is
    /// treated as a line, 13 as an embedded picture and 18 as a linked picture, and only these
    /// three are tested in this class.
    /// </summary>
    private const int MsoLineType = 9;
    private const int MsoPicture = 13;
    private const int MsoLinkedPicture = 18;
    /// <summary>
    /// Tag name placed on the guide line with value "1"; lookups match the name case-insensitively
    /// and the value exactly, so a line carrying any other value is ignored by both the finder and
    /// the deleter.
    /// </summary>
    private const string TagEvneriaCalGuideLine = "EVNERIA_CAL_GUIDE_LINE";
    /// <summary>微缩导出提升 OCR/比例尺识别：约 92% 幻灯片宽高，小图才放大。</summary>
    private const float ExportBoostSlideFillFraction = 0.92f;
    /// <summary>已接近全幅时跳过放大。</summary>
    private const float ExportBoostMinSlideCoverage = 0.82f;
    private const float ExportBoostSlideMarginFraction = 0.04f;
    /// <summary>
    /// Confirmation window currently registered, held as dynamic. RegisterLineLengthConfirmForm
    /// closes any earlier window before storing a new one, and the window's Closed handler clears
    /// the field only when it still points at that same window. The crop step dismisses it before
    /// opening its own dialog.
    /// </summary>
    private static dynamic? _lineLengthConfirmForm;

    /// <summary>
    /// 从菜单打开标定：需选中一张或多张电镜图。
    /// </summary>
    public static void CalibrateFromRibbon(ForeignPowerPointApp? app)
    {
        // Without an application, an active window view or a slide there is no selection to read,
        // so the user gets a hint and nothing else happens.
        if (app == null || app.ActiveWindow?.View?.Slide == null)
        {
            MessageBox.Show("请先打开幻灯片并选中一张或多张电镜图。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
        var sel = app.ActiveWindow.Selection;
        // Only a shape selection can contain pictures; text or slide selections stop here instead
        // of failing on ShapeRange.
        if (sel.Type != PpSelectionType.ppSelectionShapes)
        {
            MessageBox.Show("请选中电镜图；或同时选中参考线与图片后手动标定。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Shape ranges are 1-based. A shape is kept only when its type is picture or linked
        // picture and the arrange helper accepts it, so lines and other shapes in the selection
        // are silently ignored.
        var pics = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
        for (var i = 1; i <= sel.ShapeRange.Count; i++)
        {
            var s = sel.ShapeRange[i];
            if (IsPicture(s) && ShapePictureHelper.IsArrangeTargetPicture(s))
                pics.Add(s);
        }

        if (pics.Count == 0)
        {
            MessageBox.Show("当前选区中没有可标定的电镜图。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Two or more pictures go to the batch form and this method returns at once; exactly one
        // picture goes to the interactive single-picture flow.
        if (pics.Count > 1)
        {
            EVNERIA.UI.SemBatchCalibrationForm.Run(app, slide, pics);
            return;
        }

        CalibratePicture(app, slide, pics[0]);
    }

    /// <summary>
    /// Returns one analysis result per non-null picture, in input order, so the list is shorter
    /// than the input when entries are null; a null app, slide or list yields an empty list. Each
    /// picture is exported and scored independently, and no tag or shape is added to the slide.
    /// </summary>
    public static List<SemCalibrationAnalyzeResult> AnalyzePicturesQuick(
        ForeignPowerPointApp? app,
        Microsoft.Office.Interop.PowerPoint.Slide? slide,
        IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape>? pictures)
    {
        var results = new List<SemCalibrationAnalyzeResult>();
        if (app == null || slide == null || pictures == null)
            return results;

        // OCR helpers get the folder of the running assembly, the same folder CalibratePicture
        // passes to the deployment helpers; if the location has no directory, the empty string is
        // passed on.
        var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        foreach (var pic in pictures)
        {
            if (pic == null)
                continue;
            results.Add(AnalyzePictureQuick(app, slide, pic, assemblyDir));
        }

        return results;
    }

    /// <summary>
    /// Scores one picture without user interaction. Confidence is built by adding parts: 0.35 for a
    /// bar; 0.12 for 9–12 ticks, or 0.04 for any other positive count; 0.15 when any OCR text
    /// exists; then 0.35 for a best-scale parse, 0.28 for a corner parse or 0.05 when nothing
    /// parses. The sum is clamped to 0..1. Example: a bar, 11 ticks and a best-scale parse give
    /// 0.35+0.12+0.15+0.35 = 0.97, which passes the 0.72 threshold for the high-confidence status.
    /// </summary>
    private static SemCalibrationAnalyzeResult AnalyzePictureQuick(
        ForeignPowerPointApp app,
        Microsoft.Office.Interop.PowerPoint.Slide slide,
        Microsoft.Office.Interop.PowerPoint.Shape targetPic,
        string assemblyDir)
    {
        // The result starts as pending with a dash as the suggested scale, so every early return
        // still carries the shape id and a display name; a blank shape name becomes "图" followed
        // by the id.
        var r = new SemCalibrationAnalyzeResult
        {
            ShapeId = targetPic.Id,
            DisplayName = !string.IsNullOrWhiteSpace(targetPic.Name) ? targetPic.Name : "图" + targetPic.Id,
            SuggestedScaleText = "—",
            StatusText = "待处理",
            Confidence = 0,
        };

        // A fresh GUID in the file name keeps repeated or parallel analyses from sharing a file;
        // the finally block deletes it whatever happens.
        var tmpPng = Path.Combine(Path.GetTempPath(), "evneria-sem-q-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            // Layout boost is allowed, so a small picture may be enlarged for the export and
            // restored right after; the boost diagnostic is not needed here and is discarded.
            if (!TryExportPictureForCalibration(app, slide, targetPic, tmpPng, out _, allowLayoutBoost: true))
            {
                r.StatusText = "导出失败";
                r.ErrorMessage = "export";
                return r;
            }

            using var src = Cv2.ImRead(tmpPng, ImreadModes.Color);
            if (src.Empty())
            {
                r.StatusText = "读图失败";
                r.ErrorMessage = "empty mat";
                return r;
            }

            var confidence = 0d;
            // A detected length of 2 px or less counts as no bar; such pictures get a fixed
            // confidence of 0.08 and no OCR is attempted.
            if (!SemScaleBarOpenCvOcrService.TryDetectLongestHorizontalScaleBar(src, out var linePx, out var p0, out var p1) || linePx <= 2)
            {
                r.BarDetected = false;
                r.StatusText = "未检出比例尺";
                r.Confidence = 0.08;
                return r;
            }

            r.BarDetected = true;
            confidence += 0.35;
            // The endpoints can come back in either order, so min and max give a left-to-right
            // span for the OCR calls.
            var barX0 = (float)Math.Min(p0.X, p1.X);
            var barX1 = (float)Math.Max(p0.X, p1.X);
            // The tick count comes from a static property of the OCR service rather than from the
            // detection call's outputs, so it is read here, directly after detecting on this
            // image.
            var tickCount = SemScaleBarOpenCvOcrService.LastVerticalTickPeakCount;
            if (tickCount >= 9 && tickCount <= 12)
                confidence += 0.12;
            else if (tickCount > 0)
                confidence += 0.04;

            // Two OCR passes run: one bounded to the bar's x range and one unbounded (-1, -1). The
            // unbounded text wins when it is non-blank, and text from the left-bottom strip is put
            // in front, so "100 µm" from the strip and "x5000" from the wide pass combine to "100
            // µm x5000".
            var ocrBounded = SemScaleBarOpenCvOcrService.TryOcrSemBottomBarBest(src, assemblyDir, out _, barX0, barX1);
            var ocrWide = SemScaleBarOpenCvOcrService.TryOcrSemBottomBarBest(src, assemblyDir, out _, -1f, -1f);
            var ocrAll = !string.IsNullOrWhiteSpace(ocrWide) ? ocrWide : ocrBounded;
            var leftStrip = SemScaleBarOpenCvOcrService.TryOcrLeftBottomScaleStrip(src, assemblyDir, out _);
            if (!string.IsNullOrWhiteSpace(leftStrip))
                ocrAll = (leftStrip.Trim() + " " + (ocrAll ?? string.Empty)).Trim();

            // A bar with no readable text is reported as needing confirmation or a drawn line, and
            // confidence is capped at 0.45, for example min(0.45, 0.35+0.12) = 0.45.
            if (string.IsNullOrWhiteSpace(ocrAll))
            {
                r.StatusText = "有尺无字（需确认/手动画线）";
                r.Confidence = Math.Min(0.45, confidence);
                return r;
            }

            confidence += 0.15;
            double nm;
            string text;
            // Extraction first tries the best-scale match, which gets the bar span and image width
            // as position context, then the leftmost-corner nanometre match. A hit counts only
            // when it yields more than 0 nm. Without OCR display text, the value is formatted with
            // FormatNmGuess instead.
            if (SemOcrScaleTextExtractor.TryExtractBestScaleNanometers(ocrAll, out nm, out text, out _, barX0, barX1, src.Width) && nm > 0)
            {
                r.ScaleParsed = true;
                confidence += 0.35;
                r.SuggestedScaleText = string.IsNullOrWhiteSpace(text) ? FormatNmGuess(nm) : text.Trim();
                r.StatusText = confidence >= 0.72 ? "高置信·建议确认" : "已解析·请核对";
            }
            else if (SemOcrScaleTextExtractor.TryExtractLeftmostCornerNmScaleNanometers(ocrAll, src.Width, out nm, out text, out _) && nm > 0)
            {
                r.ScaleParsed = true;
                confidence += 0.28;
                r.SuggestedScaleText = string.IsNullOrWhiteSpace(text) ? FormatNmGuess(nm) : text.Trim();
                r.StatusText = "边角解析·请核对";
            }
            else
            {
                r.StatusText = "OCR 未解析出长度";
                confidence += 0.05;
            }

            r.Confidence = Math.Max(0d, Math.Min(1d, confidence));
            return r;
        }
        catch (Exception ex)
        {
            // Any exception becomes a result with status, message and zero confidence instead of
            // propagating, so one failing picture does not stop the loop in AnalyzePicturesQuick.
            r.StatusText = "分析异常";
            r.ErrorMessage = ex.Message;
            r.Confidence = 0;
            return r;
        }
        finally
        {
            // The temp file is removed on success, early return and exception alike; a failed
            // delete is ignored.
            try
            {
                if (File.Exists(tmpPng))
                    File.Delete(tmpPng);
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Chooses the largest unit whose value is at least 1: 1,000,000 nm and above as mm, 1000 nm
    /// and above as µm, the rest as nm. It uses four significant digits and invariant culture, so
    /// the decimal separator is always a dot. Examples: 2500 gives "2.5 µm", 1,500,000 gives "1.5
    /// mm", 820 gives "820 nm".
    /// </summary>
    private static string FormatNmGuess(double nm)
    {
        if (nm >= 1_000_000)
            return (nm / 1_000_000).ToString("G4", CultureInfo.InvariantCulture) + " mm";
        if (nm >= 1000)
            return (nm / 1000).ToString("G4", CultureInfo.InvariantCulture) + " µm";
        return nm.ToString("G4", CultureInfo.InvariantCulture) + " nm";
    }

    /// <summary>
    /// 对一张选中的电镜图执行标定（导出选中图片 → OpenCV 比例尺 OCR → 可编辑确认窗 → 插入标尺）。
    /// </summary>
    public static void CalibratePicture(
        ForeignPowerPointApp? app,
        Microsoft.Office.Interop.PowerPoint.Slide? slide,
        Microsoft.Office.Interop.PowerPoint.Shape? targetPic)
    {
        // Null arguments end the call silently; unlike the ribbon path, only the arrange helper's
        // test is applied here. Export, bar detection and OCR run first. An accepted automatic
        // result continues in ScheduleDeferredLineLengthAdjust, while the manual route finishes
        // further down in this method.
        if (app == null || slide == null || targetPic == null)
            return;
        if (!ShapePictureHelper.IsArrangeTargetPicture(targetPic))
        {
            MessageBox.Show("所选形状不是可标定的电镜图。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        // The same temp PNG serves as the vault origin asset and as the detection image. On the
        // automatic path it also goes to the deferred step, which then takes over deleting it.
        var tmpPng = Path.Combine(Path.GetTempPath(), "evneria-sem-" + Guid.NewGuid().ToString("N") + ".png");
        string exportHdBoostDiagnostic;
        try
        {
            // The boost diagnostic returned here appears in the debug summary of the confirmation
            // window when the picture was enlarged for export.
            if (!TryExportPictureForCalibration(app, slide, targetPic, tmpPng, out exportHdBoostDiagnostic))
            {
                MessageBox.Show("导出选中图片失败。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("导出选中图片失败: " + ex.Message, ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The freshly exported PNG is offered to the picture vault as the origin asset before
        // anything on the slide changes; any failure is swallowed so calibration can go on.
        try
        {
            var pres = ((_Slide)slide).Parent as Presentation;
            if (pres != null)
            {
                PictureVaultStore.TryEnsureOriginAssetFromExport(pres, slide, targetPic, tmpPng);
            }
        }
        catch
        {
            /* ignore */
        }

        // src lives only inside this block, which is why the automatic path copies it before
        // handing image data to the deferred step.
        using (var src = Cv2.ImRead(tmpPng, ImreadModes.Color))
        {
            if (src.Empty())
            {
                MessageBox.Show("无法读取导出的图像数据。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // These hold the manual-route outcome (nm per pixel, cropped image, source label,
            // reference length, label text), which is read after the if/else. The automatic route
            // never reaches that code because it returns after scheduling the deferred step.
            double? nmpp = null;
            Mat? cropped = null;
            var calSource = "auto";
            var refNm = 0d;
            var labelText = "1 µm";
            var detectedLineLenPx = 0d;

            if (SemScaleBarOpenCvOcrService.TryDetectLongestHorizontalScaleBar(src, out var linePx, out var barP0, out var barP1)
                && linePx > 2)
            {
                // The trace is cleared after detection, so the trace shown later in the
                // confirmation window holds only the entries appended from here on in this run.
                SemScaleBarOpenCvOcrService.ClearScaleBarDebugTrace();
                detectedLineLenPx = linePx;
                var barX0 = (float)Math.Min(barP0.X, barP1.X);
                var barX1 = (float)Math.Max(barP0.X, barP1.X);
                var barSpan = barX1 - barX0;
                // Geometry tests on the detected span, as fractions of image width W: wide means a
                // span above 0.42 W; false-positive-like means the left end lies within 0.24 W;
                // centre-on-right means a centre beyond 0.38 W; narrow means a span from 8 px up
                // to 0.30 W. With W = 1000, a bar from 700 to 900 has centre 800 and span 200, so
                // it is narrow but neither wide nor false-positive-like.
                var spanLooksWide = barSpan > src.Width * 0.42f;
                var centerX = (barX0 + barX1) * 0.5f;
                var spanLooksLikeFalsePositive = barX0 <= src.Width * 0.24f;
                var centerOnRight = centerX > src.Width * 0.38f;
                var narrowBarButFar = barSpan >= 8f && barSpan <= src.Width * 0.30f;
                // Right-embedded means the centre lies beyond 0.38 W, the left end is past 0.24 W
                // and the span is at most 0.32 W. With W = 1000 the 700–900 bar qualifies, so the
                // cascade first tries a µm value in its tick window.
                var rightEmbeddedSpan =
                    centerX > src.Width * 0.38f
                    && !spanLooksLikeFalsePositive
                    && barSpan <= src.Width * 0.32f;
                // The span is treated as unreliable when it starts in the left 0.24 W and is
                // either wide, or centred on the right without being narrow. With W = 1000, a span
                // from 100 to 600 starts at 100 ≤ 240 and is 500 > 420 wide, so it is unreliable.
                var guideSpanUnreliable = spanLooksLikeFalsePositive
                                          && (spanLooksWide || (centerOnRight && !narrowBarButFar));
                // Same OCR combination as in the quick analysis, except that the error text of the
                // unbounded pass is kept for the error hints shown to the user.
                var ocrWide = SemScaleBarOpenCvOcrService.TryOcrSemBottomBarBest(src, assemblyDir, out var ocrError, -1f, -1f);
                var ocrBounded = SemScaleBarOpenCvOcrService.TryOcrSemBottomBarBest(src, assemblyDir, out _, barX0, barX1);
                var localAll = !string.IsNullOrWhiteSpace(ocrWide)
                    ? ocrWide
                    : ocrBounded;
                var leftStrip = SemScaleBarOpenCvOcrService.TryOcrLeftBottomScaleStrip(src, assemblyDir, out _);
                if (!string.IsNullOrWhiteSpace(leftStrip))
                    localAll = (leftStrip.Trim() + " " + (localAll ?? string.Empty)).Trim();
                // For an unreliable span, the general best-scale extraction below gets -1, -1
                // instead of the bar edges, so the suspect bar position does not steer which text
                // is chosen.
                var refineBarX0 = guideSpanUnreliable ? -1f : barX0;
                var refineBarX1 = guideSpanUnreliable ? -1f : barX1;
                var chosenStrip = string.Empty;
                double nmForCal = 0;
                var refineTried = false;
                var refineOk = false;
                var textCenterX = -1f;
                var refineNote = string.Empty;
                var scaleResolvedFromOcr = false;
                string? chosenDisplayText = string.Empty;
                float barLabelCx = -1;
                // The branches form a cascade, and the first success wins. Right-embedded spans
                // try a µm value in the tick window and then best-scale. Narrow spans starting
                // within 0.15 W try the leftmost-corner nm value, and narrow spans then try
                // best-scale. Unreliable spans try leftmost-corner µm, nm and mm in that order.
                // The last branch runs best-scale with the refine bounds. Failed attempts still
                // assign their out values, but a later success or the zeroing below overwrites
                // them.
                if (rightEmbeddedSpan
                    && (SemOcrScaleTextExtractor.TryExtractUmScaleInTickWindow(
                            localAll, barX0, barX1, src.Width, out nmForCal, out chosenDisplayText, out barLabelCx)
                        || SemOcrScaleTextExtractor.TryExtractBestScaleNanometers(
                            localAll, out nmForCal, out chosenDisplayText, out barLabelCx,
                            barX0, barX1, src.Width)))
                {
                    scaleResolvedFromOcr = true;
                    SemScaleBarOpenCvOcrService.AppendScaleBarTrace(
                        "Right embedded tick: using OCR near ticks = "
                        + nmForCal.ToString("F0", CultureInfo.InvariantCulture) + " nm");
                }
                else if (narrowBarButFar
                         && barX0 <= src.Width * 0.15f
                         && SemOcrScaleTextExtractor.TryExtractLeftmostCornerNmScaleNanometers(
                             localAll, src.Width, out nmForCal, out chosenDisplayText, out barLabelCx))
                {
                    scaleResolvedFromOcr = true;
                    SemScaleBarOpenCvOcrService.AppendScaleBarTrace(
                        "Narrow left tick: using leftmost corner nm = "
                        + nmForCal.ToString("F0", CultureInfo.InvariantCulture) + " nm");
                }
                else if (narrowBarButFar
                         && SemOcrScaleTextExtractor.TryExtractBestScaleNanometers(
                             localAll, out nmForCal, out chosenDisplayText, out barLabelCx,
                             barX0, barX1, src.Width))
                {
                    scaleResolvedFromOcr = true;
                    SemScaleBarOpenCvOcrService.AppendScaleBarTrace(
                        "Narrow tick span: using OCR near ticks = "
                        + nmForCal.ToString("F0", CultureInfo.InvariantCulture) + " nm");
                }
                else if (guideSpanUnreliable
                         && SemOcrScaleTextExtractor.TryExtractLeftmostCornerUmScaleNanometers(
                             localAll, src.Width, out nmForCal, out chosenDisplayText, out barLabelCx))
                {
                    scaleResolvedFromOcr = true;
                    SemScaleBarOpenCvOcrService.AppendScaleBarTrace(
                        "Unreliable tick span: using leftmost corner um = "
                        + nmForCal.ToString("F0", CultureInfo.InvariantCulture) + " nm");
                }
                else if (guideSpanUnreliable
                         && SemOcrScaleTextExtractor.TryExtractLeftmostCornerNmScaleNanometers(
                             localAll, src.Width, out nmForCal, out chosenDisplayText, out barLabelCx))
                {
                    scaleResolvedFromOcr = true;
                    SemScaleBarOpenCvOcrService.AppendScaleBarTrace(
                        "Unreliable tick span: using leftmost corner nm = "
                        + nmForCal.ToString("F0", CultureInfo.InvariantCulture) + " nm");
                }
                else if (guideSpanUnreliable
                         && SemOcrScaleTextExtractor.TryExtractLeftmostCornerMmScaleNanometers(
                             localAll, src.Width, out nmForCal, out chosenDisplayText, out barLabelCx))
                {
                    scaleResolvedFromOcr = true;
                    SemScaleBarOpenCvOcrService.AppendScaleBarTrace(
                        "Unreliable tick span: using leftmost corner mm = "
                        + nmForCal.ToString("F0", CultureInfo.InvariantCulture) + " nm");
                }
                else if (SemOcrScaleTextExtractor.TryExtractBestScaleNanometers(
                             localAll, out nmForCal, out chosenDisplayText, out barLabelCx,
                             refineBarX0, refineBarX1, src.Width))
                {
                    // For an unreliable span, the general best-scale result may be replaced. Only
                    // the first leftmost-corner extractor that succeeds (nm, then µm, then mm) is
                    // compared, and if its replacement test fails the other units are not tried.
                    scaleResolvedFromOcr = true;
                    if (guideSpanUnreliable
                        && SemOcrScaleTextExtractor.TryExtractLeftmostCornerNmScaleNanometers(
                            localAll, src.Width, out var leftNm, out var leftText, out var leftCx))
                    {
                        // The corner value wins when the general value is larger, when
                        // IsLikelyInstrumentMetadataUmMatch accepts the general value converted to
                        // µm, or when the chosen display text contains a number with three or more
                        // decimals, such as "1.250". Example: a general 5000 nm against a corner
                        // 1000 nm makes 5000 > 1000 true, so 1000 nm is used with the corner text
                        // and centre.
                        if (nmForCal > leftNm
                            || SemOcrScaleTextExtractor.IsLikelyInstrumentMetadataUmMatch(localAll, nmForCal / 1000.0, null)
                            || Regex.IsMatch(chosenDisplayText ?? string.Empty, @"\d+\.\d{3}", RegexOptions.CultureInvariant))
                        {
                            nmForCal = leftNm;
                            chosenDisplayText = leftText;
                            barLabelCx = leftCx;
                            SemScaleBarOpenCvOcrService.AppendScaleBarTrace(
                                "Unreliable tick span: corrected to leftmost nm = "
                                + nmForCal.ToString("F0", CultureInfo.InvariantCulture) + " nm");
                        }
                    }
                    else if (guideSpanUnreliable
                             && SemOcrScaleTextExtractor.TryExtractLeftmostCornerUmScaleNanometers(
                                 localAll, src.Width, out var leftUm, out var leftUmText, out var leftUmCx))
                    {
                        if (nmForCal > leftUm
                            || SemOcrScaleTextExtractor.IsLikelyInstrumentMetadataUmMatch(localAll, nmForCal / 1000.0, null)
                            || Regex.IsMatch(chosenDisplayText ?? string.Empty, @"\d+\.\d{3}", RegexOptions.CultureInvariant))
                        {
                            nmForCal = leftUm;
                            chosenDisplayText = leftUmText;
                            barLabelCx = leftUmCx;
                            SemScaleBarOpenCvOcrService.AppendScaleBarTrace(
                                "Unreliable tick span: corrected to leftmost um = "
                                + nmForCal.ToString("F0", CultureInfo.InvariantCulture) + " nm");
                        }
                    }
                    else if (guideSpanUnreliable
                             && SemOcrScaleTextExtractor.TryExtractLeftmostCornerMmScaleNanometers(
                                 localAll, src.Width, out var leftMm, out var leftMmText, out var leftMmCx))
                    {
                        // For millimetre corner values only the larger-value test and the decimal
                        // test apply; the metadata check used for nm and µm is not made here.
                        if (nmForCal > leftMm
                            || Regex.IsMatch(chosenDisplayText ?? string.Empty, @"\d+\.\d{3}", RegexOptions.CultureInvariant))
                        {
                            nmForCal = leftMm;
                            chosenDisplayText = leftMmText;
                            barLabelCx = leftMmCx;
                            SemScaleBarOpenCvOcrService.AppendScaleBarTrace(
                                "Unreliable tick span: corrected to leftmost mm = "
                                + nmForCal.ToString("F0", CultureInfo.InvariantCulture) + " nm");
                        }
                    }
                }

                // Fallbacks when the cascade found nothing: when the span exceeds 4 px, a
                // tick-window or best-scale extraction bounded to the bar, then a separate
                // left-strip OCR pass.
                if (!scaleResolvedFromOcr)
                {
                    if (barX1 > barX0 + 4)
                    {
                        if (SemOcrScaleTextExtractor.TryExtractUmScaleInTickWindow(
                                localAll, barX0, barX1, src.Width, out nmForCal, out chosenDisplayText, out barLabelCx)
                            || SemOcrScaleTextExtractor.TryExtractBestScaleNanometers(
                                localAll, out nmForCal, out chosenDisplayText, out barLabelCx,
                                barX0, barX1, src.Width))
                        {
                            scaleResolvedFromOcr = true;
                            SemScaleBarOpenCvOcrService.AppendScaleBarTrace(
                                "Tick-window OCR fallback scale = "
                                + nmForCal.ToString("F0", CultureInfo.InvariantCulture) + " nm");
                        }
                    }

                    // This left-strip block runs even when the tick-window fallback just
                    // succeeded, so a match here replaces that result; the strip is OCR'd again
                    // rather than reusing leftStrip from above.
                    var leftStripOcr = SemScaleBarOpenCvOcrService.TryOcrLeftBottomScaleStrip(src, assemblyDir, out _);
                    if (!string.IsNullOrWhiteSpace(leftStripOcr))
                    {
                        var leftStripText = leftStripOcr.Trim();
                        var combinedForLeftScale = (leftStripText + " " + (localAll ?? string.Empty)).Trim();
                        // Order of attempts: µm in the strip alone, µm in the strip plus the local
                        // text, nm in the strip, then mm in the strip. The first success sets the
                        // value, display text and label centre.
                        if (SemOcrScaleTextExtractor.TryExtractLeftmostCornerUmScaleNanometers(
                                leftStripText, src.Width, out nmForCal, out chosenDisplayText, out barLabelCx)
                            || SemOcrScaleTextExtractor.TryExtractLeftmostCornerUmScaleNanometers(
                                combinedForLeftScale, src.Width, out nmForCal, out chosenDisplayText, out barLabelCx)
                            || SemOcrScaleTextExtractor.TryExtractLeftmostCornerNmScaleNanometers(
                                leftStripText, src.Width, out nmForCal, out chosenDisplayText, out barLabelCx)
                            || SemOcrScaleTextExtractor.TryExtractLeftmostCornerMmScaleNanometers(
                                leftStripText, src.Width, out nmForCal, out chosenDisplayText, out barLabelCx))
                        {
                            scaleResolvedFromOcr = true;
                            SemScaleBarOpenCvOcrService.AppendScaleBarTrace(
                                "Left-strip OCR fallback scale = "
                                + nmForCal.ToString("F0", CultureInfo.InvariantCulture) + " nm");
                        }
                    }
                }

                // With a resolved scale, the suggestion shown in the confirmation window is the
                // OCR display text. When that is blank, it is the value divided by 1000 with six
                // significant digits followed by a unit suffix, so 2500 nm gives 2.5 and the
                // suffix.
                if (scaleResolvedFromOcr)
                {
                    chosenStrip = chosenDisplayText ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(chosenStrip))
                        chosenStrip = (nmForCal / 1000.0).ToString("G6", CultureInfo.InvariantCulture) + " 渭m";

                    refineTried = true;
                    // Refinement uses the unbounded OCR text when it has content and the
                    // bar-bounded text otherwise, the same preference used when combining text
                    // above.
                    var ocrForRefine = ocrWide;
                    if (string.IsNullOrWhiteSpace(ocrForRefine))
                        ocrForRefine = ocrBounded;
                    // A failed search for text-centre candidates sets the centre to -1. The pick
                    // step then chooses from that value, the extractor's label centre and the
                    // candidate list. A final centre below 0 skips both refinements.
                    if (!SemScaleBarOpenCvOcrService.TryResolveScaleTextCenterCandidatesForRefine(
                            src, ocrForRefine, nmForCal, out var textCenter, out var textCenterCandidates))
                    {
                        textCenter = -1f;
                    }

                    textCenter = SemScaleBarOpenCvOcrService.PickScaleTextCenterForRefine(
                        textCenter, barLabelCx, textCenterCandidates, src.Width, nmForCal);
                    textCenterX = textCenter;
                    // Refinement near the text centre counts only with a length above 2 px. It
                    // then replaces the line length, the detected length and both endpoints, so
                    // the guide line and the debug summary use the refined span.
                    if (textCenterX >= 0f
                        && SemScaleBarOpenCvOcrService.TryRefineScaleBarNearTextCenter(
                            src, textCenterX, textCenterCandidates, nmForCal, out var refinedPx, out var refinedP0, out var refinedP1)
                        && refinedPx > 2)
                    {
                        refineOk = true;
                        linePx = refinedPx;
                        detectedLineLenPx = refinedPx;
                        barP0 = refinedP0;
                        barP1 = refinedP1;
                        barX0 = (float)Math.Min(barP0.X, barP1.X);
                        barX1 = (float)Math.Max(barP0.X, barP1.X);
                    }
                    else if (!refineOk
                             && textCenterX >= 0f
                             && nmForCal >= 1_000_000
                             && textCenterX <= src.Width * 0.28f
                             && barX0 > src.Width * 0.3f
                             && SemScaleBarOpenCvOcrService.TryRecoverLeftMmScaleBarSpan(
                                 src, textCenterX, out var recoveredPx, out var recoveredP0, out var recoveredP1)
                             && recoveredPx > 2)
                    {
                        // Second route, for millimetre scales: a bar span is recovered near the
                        // left text when the value is at least 1,000,000 nm, the text centre lies
                        // within 0.28 W and the detected bar starts beyond 0.30 W. With W = 1000,
                        // a label centred at 200 with a value of 1,000,000 nm and a bar starting
                        // at 400 meet all three conditions.
                        refineOk = true;
                        linePx = recoveredPx;
                        detectedLineLenPx = recoveredPx;
                        barP0 = recoveredP0;
                        barP1 = recoveredP1;
                        barX0 = (float)Math.Min(barP0.X, barP1.X);
                        barX1 = (float)Math.Max(barP0.X, barP1.X);
                    }
                    else if (refineTried && !refineOk && nmForCal >= 50000 && detectedLineLenPx < src.Width * 0.14)
                    {
                        // When neither refinement succeeds, a note is added for scales of 50,000
                        // nm or more whose line is shorter than 0.14 W; with W = 1000, a 120 px
                        // line with a 100,000 nm value triggers it.
                        refineNote = "  refine note: short overlay span may be wrong for large-µm scale; please align the green line manually.";
                    }
                }

                // An unresolved scale is reported as nm guess "(none)" in the debug summary, and
                // chosenStrip stays empty, so the confirmation window gets an empty suggestion.
                if (!scaleResolvedFromOcr)
                    nmForCal = 0;

                // Deployment diagnostics for the confirmation window: whether the file at the
                // expected trained-data path exists, a block of path diagnostics, and hints built
                // from that result and the error text of the unbounded OCR pass.
                var trainedDataPath = SemTesseractDeploymentHelper.GetExpectedEngTrainedDataPath(assemblyDir);
                var trainedDataFound = !string.IsNullOrEmpty(trainedDataPath) && File.Exists(trainedDataPath);
                var pathDiagnostics = SemTesseractDeploymentHelper.BuildPathDiagnosticsBlock(assemblyDir);
                var errorHints = SemTesseractDeploymentHelper.BuildErrorHints(trainedDataFound, ocrError);
                var detectMode = SemScaleBarOpenCvOcrService.LastScaleBarDetectMode;
                var tickCount = SemScaleBarOpenCvOcrService.LastVerticalTickPeakCount;
                string? detectDebug = null;
                if (!string.IsNullOrWhiteSpace(detectMode))
                {
                    // When the detect mode contains the literal tested here, the message warns
                    // that ticks were not confirmed; any other mode reports the estimated tick
                    // count and whether it falls within 9–12.
                    if (detectMode.IndexOf("妯\uE046嚎", StringComparison.Ordinal) >= 0)
                    {
                        detectDebug = "OpenCV bottom-bar detection: " + detectMode
                            + " - vertical ticks were not confirmed, so this line may be an overlay bar instead of the true scale bar. OCR may still fall back to Windows OCR if Tesseract cannot start.";
                    }
                    else
                    {
                        detectDebug = "OpenCV bottom-bar detection: " + detectMode + ". Estimated vertical tick count: " + tickCount.ToString()
                            + (tickCount >= 9 && tickCount <= 12
                                ? " (close to the common 11-tick microscope scale pattern)."
                                : " (tick count is off the common 11-tick pattern, so please confirm manually).");
                    }
                }

                // The summary shows the span and length after any refinement, with invariant
                // formatting: one decimal for pixels and three for nanometres. It also shows the
                // export boost note when one was produced.
                var debugSummary = "Scale-bar debug:" + Environment.NewLine
                    + "  initial span = [" + barX0.ToString("F1", CultureInfo.InvariantCulture) + ", " + barX1.ToString("F1", CultureInfo.InvariantCulture)
                    + "], len = " + detectedLineLenPx.ToString("F1", CultureInfo.InvariantCulture) + " px" + Environment.NewLine
                    + "  nm guess = " + (nmForCal > 0 ? nmForCal.ToString("F3", CultureInfo.InvariantCulture) + " nm" : "(none)") + Environment.NewLine
                    + "  text center x = " + (textCenterX >= 0f ? textCenterX.ToString("F1", CultureInfo.InvariantCulture) : "(not found)") + Environment.NewLine
                    + "  local refine = " + (refineTried ? refineOk ? "success" : "miss" : "not tried")
                    + (string.IsNullOrWhiteSpace(refineNote) ? string.Empty : Environment.NewLine + refineNote)
                    + (string.IsNullOrWhiteSpace(exportHdBoostDiagnostic) ? string.Empty : Environment.NewLine + "  " + exportHdBoostDiagnostic);
                // The raw trace is compacted before being appended below the summary: detail lines
                // are dropped and long traces are shortened.
                var trace = SemScaleBarOpenCvOcrService.LastScaleBarDebugTrace;
                var debugHead = (detectDebug ?? string.Empty)
                                + (string.IsNullOrWhiteSpace(detectDebug) ? string.Empty : Environment.NewLine)
                                + debugSummary;
                detectDebug = !string.IsNullOrWhiteSpace(trace)
                    ? debugHead + Environment.NewLine + CompactScaleBarTraceForUi(trace)
                    : debugHead;

                // Each pass shows a new confirmation window. Cancelling offers Yes to reopen, No
                // to switch to manual line calibration and Cancel to quit. Text that cannot be
                // parsed reopens the window with the user's text as the new suggestion.
                while (true)
                {
                    // The window receives the bar-bounded OCR text as its raw text, not the
                    // combined text used for extraction, plus the suggestion, the diagnostics and
                    // the "local" route marker.
                    var confirm = new SemOcrConfirmWindow(ocrBounded ?? string.Empty, chosenStrip, pathDiagnostics, errorHints, detectDebug, "local");
                    if (!WpfWindowHelper.ShowDialog(confirm, null).GetValueOrDefault())
                    {
                        var choice = MessageBox.Show(
                            "已取消比例尺确认。\n\n是 = 重新打开确认窗\n否 = 改为手动画线标定\n取消 = 退出",
                            ProductBrand.Caption("标定"),
                            MessageBoxButtons.YesNoCancel,
                            MessageBoxIcon.Question);
                        if (choice == DialogResult.Yes)
                            continue;
                        if (choice != DialogResult.No)
                            return;
                        // Manual calibration reads the current selection and may replace targetPic
                        // through ref with the picture selected there. detectedLineLenPx is reset
                        // so the bar length below is derived from the reference length instead of
                        // the automatic line.
                        if (!TryManualCalibration(app, ref targetPic, out nmpp, out cropped, out calSource, out refNm, out labelText))
                            return;
                        detectedLineLenPx = 0;
                        break;
                    }

                    if (!SemPhysicalLengthParser.TryParsePhysicalNanometers(confirm.ConfirmedScaleText, out var confirmedNm))
                    {
                        MessageBox.Show("无法解析比例尺文字，请输入如 100 um 或 500 nm，然后重试。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        chosenStrip = confirm.ConfirmedScaleText ?? chosenStrip;
                        continue;
                    }

                    var confirmedLabel = confirm.ConfirmedScaleText.Trim();
                    // Any older tagged guide line is removed first, so the deferred step's search,
                    // which stops at the first tagged line, finds the one inserted here.
                    DeleteCalibrationGuideLineIfAny(slide);
                    // The endpoints are in exported-image pixels; InsertCalibrationGuideLine maps
                    // them onto the picture's slide rectangle and colours the line by route.
                    if (InsertCalibrationGuideLine(slide, targetPic, src.Width, src.Height, barP0, barP1, "auto") == null)
                    {
                        MessageBox.Show("Failed to insert the calibration guide line on the slide.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // A copy is needed because src is disposed when its using block ends, while
                    // the deferred step runs after this method returns. If copying fails, the
                    // empty Mat is disposed and calibration stops.
                    var matCont = new Mat();
                    try
                    {
                        src.CopyTo(matCont);
                    }
                    catch
                    {
                        matCont.Dispose();
                        MessageBox.Show("Failed to copy image data for deferred calibration.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The matrix copy and the temp PNG now belong to the deferred step, which
                    // disposes and deletes them. linePx is only the length shown in the line
                    // window; the final nm per pixel is measured from the guide line afterwards.
                    // Returning here skips the temp deletion and the message at the end of this
                    // method.
                    ScheduleDeferredLineLengthAdjust(app, slide, targetPic, matCont, linePx, confirmedNm, confirmedLabel, tmpPng, "auto", null);
                    return;
                }
            }
            else
            {
                // Without a detected bar the only way forward is manual calibration; any answer
                // other than Yes ends the call.
                if (MessageBox.Show(
                        "No horizontal scale bar was detected automatically. Do you want to calibrate by drawing a guide line manually?\n\nDraw a line that matches the scale bar, then Ctrl-select both the line and the microscope image before continuing.",
                        ProductBrand.Caption("标定"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                if (!TryManualCalibration(app, ref targetPic, out nmpp, out cropped, out calSource, out refNm, out labelText))
                    return;
            }

            // Reached only from the manual route. A missing or non-positive value, or an empty
            // crop, disposes whatever crop exists and stops with a warning.
            if (!nmpp.HasValue || nmpp.Value <= 0 || cropped == null || cropped.Empty())
            {
                try
                {
                    cropped?.Dispose();
                }
                catch
                {
                    /* ignore */
                }

                MessageBox.Show("The calibration value is invalid.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var cleanPng = Path.Combine(Path.GetTempPath(), "evneria-clean-" + Guid.NewGuid().ToString("N") + ".png");
            Microsoft.Office.Interop.PowerPoint.Shape? newPic = null;
            try
            {
                // The picture's pre-calibration state is stored in the vault before it is
                // replaced; failures are ignored.
                try
                {
                    var pres = ((_Slide)slide).Parent as Presentation;
                    if (pres != null)
                        PictureVaultStore.TryIngestPrecalSnapshot(pres, slide, targetPic, out _);
                }
                catch
                {
                    /* ignore */
                }

                // The crop is written to its own temp PNG, which becomes the new picture. The
                // finally block deletes that PNG and disposes the crop.
                Cv2.ImWrite(cleanPng, cropped);
                newPic = ReplacePictureKeepLayout(slide, targetPic, cleanPng, cropped.Width, cropped.Height, nmpp.Value, calSource);
            }
            finally
            {
                try
                {
                    if (File.Exists(cleanPng))
                        File.Delete(cleanPng);
                }
                catch
                {
                    /* ignore */
                }

                try
                {
                    cropped?.Dispose();
                }
                catch
                {
                    /* ignore */
                }
            }

            // The bar is added only when there is a reference length and the new picture carries
            // both nm per pixel and source pixel width tags.
            if (newPic != null
                && refNm > 0
                && SemImageIntrinsicsTags.TryGetNmPerPixel(newPic, out var nmPerPixel)
                && SemImageIntrinsicsTags.TryGetSourcePixelSize(newPic, out var srcW, out _))
            {
                float barLengthPt;
                // On the paths reaching this point detectedLineLenPx is 0, so the length comes
                // from refNm / nmPerPixel pixels, scaled by picture width over source width.
                // Example: 1000 nm at 2 nm/px is 500 px; with a 1000 px source on a 400 pt picture
                // that is 200 pt.
                if (detectedLineLenPx > 2 && srcW > 0)
                    barLengthPt = (float)(detectedLineLenPx * (newPic.Width / srcW));
                else
                    barLengthPt = (float)(refNm / nmPerPixel * (newPic.Width / srcW));
                // Limits: at least 2 pt, and at most the picture width minus a 24 pt margin but
                // never below 8 pt, the same rule as ClampCalibratedBarLengthPt.
                if (barLengthPt < 2f)
                    barLengthPt = 2f;
                var maxLengthPt = newPic.Width - 24f;
                if (barLengthPt > maxLengthPt)
                    barLengthPt = Math.Max(8f, maxLengthPt);
                try
                {
                    // Zero relative offsets are passed here, unlike the deferred write-back, which
                    // passes the guide line's position relative to the picture.
                    QuickScaleBarService.InsertCalibratedReferenceBar(app, newPic, barLengthPt, labelText, refNm, 0f, 0f, false, null);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("鏍囧畾宸蹭繚瀛橈紝浣嗘彃鍏ユ柊姣斾緥灏哄け璐ワ細" + ex.Message, ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        // Temp export removal for the manual route; a failure to delete is ignored.
        try
        {
            if (File.Exists(tmpPng))
                File.Delete(tmpPng);
        }
        catch
        {
            /* ignore */
        }

        MessageBox.Show("Calibration completed. The image tags were updated with nm/px.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Calibrates without OpenCV bar detection: the user draws a line, selects it with one picture
    /// and enters its physical length. nm per pixel is the length in nanometres divided by the
    /// line's length in exported pixels. Tags are written on the existing picture without replacing
    /// or cropping it, and a bar as long as the drawn line replaces earlier scale decorations.
    /// Example: a 100 pt line on a 400 pt wide picture exported at 1600 px spans 400 px, so 100,000
    /// nm gives 250 nm/px.
    /// </summary>
    public static void CalibrateManualScaleBarFromSelection(ForeignPowerPointApp? app)
    {
        if (app == null || app.ActiveWindow?.View?.Slide == null)
        {
            MessageBox.Show("请先打开幻灯片。", ProductBrand.Caption("手动标尺"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
        var dialog = new SemManualLineCalibrationWindow(
            "手动标尺标定",
            "标定",
            "1) 用「插入 → 形状 → 直线」在电镜图上画一条水平参考线（长度代表真实标度；位置仅用于测量，插入的标尺会放在图右下角，与自动标定一致）。"
            + Environment.NewLine + Environment.NewLine
            + "2) 按住 Ctrl，同时点选该直线与电镜图。"
            + Environment.NewLine + Environment.NewLine
            + "3) 输入该线段对应的真实物理长度（如 100 μm），点击「标定」。线宽、颜色与字体沿用「标尺格式」/自动标定默认。");
        // The instruction dialog comes first and the selection is read only after it closes, so
        // the line and picture must still be selected when the user confirms.
        if (!WpfWindowHelper.ShowDialog(dialog, null).GetValueOrDefault())
            return;

        var physicalText = dialog.UserPhysicalText;
        // Zero or negative lengths are rejected here, before the selection is examined.
        if (!SemPhysicalLengthParser.TryParsePhysicalNanometers(physicalText, out var refNm) || refNm <= 0)
        {
            MessageBox.Show("无法解析物理长度，请使用如 100 μm、500 nm 等格式。", ProductBrand.Caption("手动标尺"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var labelText = (physicalText ?? string.Empty).Trim();
        if (!TryResolveGuideLineAndTargetPicture(app.ActiveWindow.Selection, out var guideLine, out var targetPic))
        {
            MessageBox.Show("请按住 Ctrl 同时选中一条直线与一张电镜图。\n\n若尚未画线，请先用「插入 → 形状 → 直线」在图上画参考线。", ProductBrand.Caption("手动标尺"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The line's bounding-box width and height give its slide length in points as a diagonal,
        // so direction does not matter; lines under 0.1 pt are rejected.
        var slideLengthPt = (float)Math.Sqrt((double)guideLine!.Width * guideLine.Width + (double)guideLine.Height * guideLine.Height);
        if (slideLengthPt < 0.1f)
        {
            MessageBox.Show("所选直线过短，请重新画线。", ProductBrand.Caption("手动标尺"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var tmpPng = Path.Combine(Path.GetTempPath(), "evneria-manual-bar-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            if (!TryExportPictureForCalibration(app, slide, targetPic, tmpPng, out _))
            {
                MessageBox.Show("无法导出所选图片以计算像素比例。", ProductBrand.Caption("手动标尺"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using var src = Cv2.ImRead(tmpPng, ImreadModes.Color);
            if (src.Empty())
            {
                MessageBox.Show("无法读取导出图像。", ProductBrand.Caption("手动标尺"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The line's length is converted to exported pixels by the ratio of export width to
            // picture width in points, the same measure the deferred automatic step uses.
            if (!TryGetLineVectorLengthInSourcePixels(guideLine, targetPic, src.Width, out var linePx) || linePx < 0.1)
            {
                MessageBox.Show("参考线长度无效，请重新画线。", ProductBrand.Caption("手动标尺"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var nmPerPixel = refNm / linePx;
            if (nmPerPixel <= 0 || double.IsNaN(nmPerPixel) || double.IsInfinity(nmPerPixel))
            {
                MessageBox.Show("标定结果无效，请检查线段长度与输入的物理标度。", ProductBrand.Caption("手动标尺"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The exported pixel size is stored as the source size next to nm per pixel.
            SemImageIntrinsicsTags.SetCalibrationTags(targetPic, nmPerPixel, src.Width, src.Height, "manual_bar");
            // The bar gets the drawn line's length in points, clamped to at least 2 pt and to at
            // most the picture width minus 24 pt.
            var barLengthPt = ClampCalibratedBarLengthPt(targetPic, slideLengthPt);
            // Earlier scale decorations for this picture id are removed, so a repeated calibration
            // does not stack bars.
            QuickScaleBarService.DeleteQuickScaleDecorationsForPicture(slide, targetPic!.Id);
            try
            {
                QuickScaleBarService.InsertCalibratedReferenceBar(app, targetPic, barLengthPt, labelText, refNm, 0f, 0f, false, null);
            }
            catch (Exception ex)
            {
                // Returning here keeps the guide line on the slide and skips the success message,
                // while the finally block still deletes the temp file.
                MessageBox.Show("标定已写入，但插入标尺失败：" + ex.Message, ProductBrand.Caption("手动标尺"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        finally
        {
            TryDeleteTempFileIfExists(tmpPng);
        }

        // The guide line is deleted only after the bar was inserted; a delete failure is ignored.
        try
        {
            guideLine.Delete();
        }
        catch
        {
            /* ignore */
        }

        MessageBox.Show("手动标定完成：已写入 nm/px，并插入可随文字改线长、可测距的标尺。", ProductBrand.Caption("手动标尺"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Clamps a bar length in points. Values below 2 become 2; values above the picture width minus
    /// 24 become that limit, but not less than 8. Examples: 500 pt on a 400 pt picture becomes 376
    /// pt; on a 30 pt picture the limit is 6, so 8 pt is used.
    /// </summary>
    private static float ClampCalibratedBarLengthPt(Microsoft.Office.Interop.PowerPoint.Shape? picture, float lengthPt)
    {
        if (lengthPt < 2f)
            lengthPt = 2f;
        if (picture == null)
            return lengthPt;
        var maxLengthPt = picture.Width - 24f;
        if (lengthPt > maxLengthPt)
            lengthPt = Math.Max(8f, maxLengthPt);
        return lengthPt;
    }

    /// <summary>
    /// Takes the first line and the first calibratable picture in selection order and ignores
    /// further shapes; both are required. A line can never become the picture, because the picture
    /// type test rejects it.
    /// </summary>
    private static bool TryResolveGuideLineAndTargetPicture(
        Selection? sel,
        out Microsoft.Office.Interop.PowerPoint.Shape? guideLine,
        out Microsoft.Office.Interop.PowerPoint.Shape? targetPic)
    {
        guideLine = null;
        targetPic = null;
        if (sel == null || sel.Type != PpSelectionType.ppSelectionShapes)
            return false;
        for (var i = 1; i <= sel.ShapeRange.Count; i++)
        {
            var s = sel.ShapeRange[i];
            if (guideLine == null && GetShapeTypeInt(s) == MsoLineType)
                guideLine = s;
            else if (targetPic == null && IsPicture(s) && ShapePictureHelper.IsArrangeTargetPicture(s))
                targetPic = s;
        }

        return guideLine != null && targetPic != null;
    }

    /// <summary>
    /// Moves a seed segment, given in image pixels, onto a bright scale bar in the image footer,
    /// working on a grayscale copy. Images narrower than 80 or shorter than 40 pixels are left
    /// unchanged. The seed's centre and span pick one of four cases, and in each case a snapped
    /// result reverts to the saved seed when it gets too short or lands on the wrong side. An
    /// exception leaves p0 and p1 as they stand at that moment.
    /// </summary>
    private static void TrySnapCloudGuideToFooterScaleBar(Mat? bgrOrGray, ref Point2f p0, ref Point2f p1)
    {
        if (bgrOrGray == null || bgrOrGray.Empty())
            return;
        try
        {
            using var gray = new Mat();
            if (bgrOrGray.Channels() == 1)
                bgrOrGray.CopyTo(gray);
            else
                Cv2.CvtColor(bgrOrGray, gray, ColorConversionCodes.BGR2GRAY);

            var rows = gray.Rows;
            var cols = gray.Cols;
            if (rows < 40 || cols < 80)
                return;

            var centerX = (p0.X + p1.X) * 0.5f;
            var lineY = 0.5f * (p0.Y + p1.Y);
            var span = Math.Abs(p1.X - p0.X);
            // For a seed centred right of 0.42 of the width, the two-run expansion is tried first,
            // and the centre, row and span are recomputed from its result.
            if (centerX > cols * 0.42f)
            {
                TryExpandSplitMidlabelGuide(gray, ref p0, ref p1);
                centerX = (p0.X + p1.X) * 0.5f;
                lineY = 0.5f * (p0.Y + p1.Y);
                span = Math.Abs(p1.X - p0.X);
            }

            // Right footer bar: centre beyond 0.48 W, span between max(160, 0.16 W) and 0.60 W,
            // and row between 0.75 and 0.995 of the height. In a 1000 × 800 image, a seed from 560
            // to 900 on row 700 qualifies.
            var rightFooterBar = centerX > cols * 0.48f
                                 && span >= Math.Max(160f, cols * 0.16f)
                                 && span <= cols * 0.6f
                                 && lineY > rows * 0.75f
                                 && lineY < rows * 0.995f;
            if (rightFooterBar)
            {
                var keep0 = p0;
                var keep1 = p1;
                // A tick snap is kept only if it meets all four tests: it is not shorter than the
                // seed (with 1 px slack), its centre stays beyond 0.45 W, its row is not in the
                // bottom 2.5%, and it found at least 9 ticks or is not shorter. Otherwise the seed
                // is restored.
                if (TrySnapCloudGuideHitachiRightTicks(gray, ref p0, ref p1, out var footerTicks))
                {
                    var snappedSpan = Math.Abs(p1.X - p0.X);
                    var snappedCenter = (p0.X + p1.X) * 0.5f;
                    if (snappedSpan + 1f >= span
                        && snappedCenter > cols * 0.45f
                        && p0.Y <= rows * 0.975f
                        && (footerTicks >= 9 || snappedSpan >= span))
                    {
                        return;
                    }
                }

                p0 = keep0;
                p1 = keep1;
                return;
            }

            // Left-centred seed: a right-side tick chain is tried first unless the bottom band is
            // bright. It is kept only when it is centred beyond 0.5 W, has at least 9 ticks and
            // spans at least max(150, 0.12 W).
            if (centerX < cols * 0.42f)
            {
                var keep0 = p0;
                var keep1 = p1;
                var snappedRight = false;
                if (!IsBrightBottomBand(gray) && TrySnapCloudGuideHitachiRightTicks(gray, ref p0, ref p1, out var rightTicks))
                {
                    var snappedCenter = (p0.X + p1.X) * 0.5f;
                    var snappedSpan = Math.Abs(p1.X - p0.X);
                    if (snappedCenter > cols * 0.5f && rightTicks >= 9 && snappedSpan >= Math.Max(150f, cols * 0.12f))
                    {
                        snappedRight = true;
                    }
                    else
                    {
                        p0 = keep0;
                        p1 = keep1;
                    }
                }
                else
                {
                    p0 = keep0;
                    p1 = keep1;
                }

                // Without a right-side result, a left tick group is tried, then a left bright-run
                // search when the bottom band is dark. The result is reverted when its centre
                // moves beyond 0.48 W or it shrinks below 85% of the seed span.
                if (!snappedRight)
                {
                    if (!TrySnapCloudGuidePhenomLeftTicks(gray, ref p0, ref p1) && !IsBrightBottomBand(gray))
                        TrySnapCloudGuideBrightRun(gray, ref p0, ref p1, true);
                    var newSpan = Math.Abs(p1.X - p0.X);
                    if ((p0.X + p1.X) * 0.5f > cols * 0.48f || newSpan + 1f < span * 0.85f)
                    {
                        p0 = keep0;
                        p1 = keep1;
                    }
                }
            }
            else if (span > 0f && span < 140f && centerX > cols * 0.45f)
            {
                // Short right-side seed (span under 140 px, centre beyond 0.45 W): a tick snap
                // needs either 9 ticks over at least max(120, 1.6 × span) or 7 ticks over max(160,
                // 2.2 × span). Otherwise a bright-run search is tried and undone if it drops below
                // 92% of the seed span.
                var keep0 = p0;
                var keep1 = p1;
                if (TrySnapCloudGuideHitachiRightTicks(gray, ref p0, ref p1, out var shortTicks))
                {
                    var snappedSpan = Math.Abs(p1.X - p0.X);
                    var snappedCenter = (p0.X + p1.X) * 0.5f;
                    var strongTicks = shortTicks >= 9 && snappedSpan >= Math.Max(120f, span * 1.6f) && snappedCenter > cols * 0.48f;
                    var looseTicks = shortTicks >= 7 && snappedSpan >= Math.Max(160f, span * 2.2f) && snappedCenter > cols * 0.5f;
                    if (!(strongTicks || looseTicks))
                    {
                        p0 = keep0;
                        p1 = keep1;
                        TrySnapCloudGuideBrightRun(gray, ref p0, ref p1, false);
                        if (Math.Abs(p1.X - p0.X) + 1f < span * 0.92f)
                        {
                            p0 = keep0;
                            p1 = keep1;
                        }
                    }
                }
                else
                {
                    TrySnapCloudGuideBrightRun(gray, ref p0, ref p1, false);
                    if (Math.Abs(p1.X - p0.X) + 1f < span * 0.92f)
                    {
                        p0 = keep0;
                        p1 = keep1;
                    }
                }
            }
            else
            {
                // Remaining seeds: a bright-run search is used when no tick chain is found. A tick
                // chain with fewer than 8 ticks that is more than 8 px shorter than the seed is
                // undone.
                var keep0 = p0;
                var keep1 = p1;
                if (!TrySnapCloudGuideHitachiRightTicks(gray, ref p0, ref p1, out var ticks))
                {
                    TrySnapCloudGuideBrightRun(gray, ref p0, ref p1, false);
                }
                else if (ticks < 8 && Math.Abs(p1.X - p0.X) + 8f < span)
                {
                    p0 = keep0;
                    p1 = keep1;
                }

                // Any result under 92% of the seed span, with p0 in the bottom 2.5% of rows, or
                // centred left of 0.40 W reverts to the seed.
                if (Math.Abs(p1.X - p0.X) + 1f < span * 0.92f
                    || p0.Y > rows * 0.975f
                    || (p0.X + p1.X) * 0.5f < cols * 0.4f)
                {
                    p0 = keep0;
                    p1 = keep1;
                }

                // If p0 still lies in the bottom 2.5% while the seed's mean row is above 0.96 of
                // the height and the seed spans at least 40 px, both ends are set to that mean
                // row, levelling the segment.
                if (p0.Y > rows * 0.975f && lineY < rows * 0.96f && span >= 40f)
                {
                    p0.Y = lineY;
                    p1.Y = lineY;
                }
            }
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Mean grey level over the bottom 12% of rows, sampling every second row and about 200 columns
    /// per row; a mean above 140 counts as a bright band. With 1000 columns the step is 5, giving
    /// 200 samples per row.
    /// </summary>
    private static bool IsBrightBottomBand(Mat? gray)
    {
        if (gray == null || gray.Empty())
            return false;
        var rows = gray.Rows;
        var cols = gray.Cols;
        var startRow = Math.Max(0, (int)(rows * 0.88));
        var sum = 0d;
        var count = 0;
        var step = Math.Max(1, cols / 200);
        for (var y = startRow; y < rows; y += 2)
        {
            for (var x = 0; x < cols; x += step)
            {
                sum += gray.At<byte>(y, x);
                count++;
            }
        }

        return count > 0 && sum / count > 140d;
    }

    /// <summary>
    /// Finds where a dark footer begins. It scans upward from the second-to-last row to 0.55 of the
    /// height and stops at the first row whose sampled mean exceeds 55, then returns the row below
    /// it, capped at rows - 8. Without such a row, or for images under 30 rows, 0.86 of the height
    /// is used. Example: 1000 rows with rows 900–999 dark and row 899 bright return 900.
    /// </summary>
    private static int EstimateDarkFooterTop(Mat gray)
    {
        var rows = gray.Rows;
        var cols = gray.Cols;
        var fallback = Math.Max(0, (int)(rows * 0.86));
        if (rows < 30)
            return fallback;
        for (var y = rows - 2; y >= (int)(rows * 0.55); y--)
        {
            var sum = 0d;
            var step = Math.Max(1, cols / 160);
            var count = 0;
            for (var x = 0; x < cols; x += step)
            {
                sum += gray.At<byte>(y, x);
                count++;
            }

            if (count != 0 && sum / count > 55d)
                return Math.Min(rows - 8, y + 1);
        }

        return fallback;
    }

    /// <summary>
    /// Looks for two bright runs on one row, right of 0.45 W and separated by a gap, and replaces
    /// the seed with the outer ends of the best pair. Thresholds run from 200 down to 120 in steps
    /// of 20 and stop at the first with a positive best score; for short right seeds, the pair must
    /// also span at least 1.5 × the seed.
    /// </summary>
    private static void TryExpandSplitMidlabelGuide(Mat? gray, ref Point2f p0, ref Point2f p1)
    {
        if (gray == null || gray.Empty())
            return;
        var rows = gray.Rows;
        var cols = gray.Cols;
        var seedY = (int)Math.Round((double)(0.5f * (p0.Y + p1.Y)));
        var span = Math.Abs(p1.X - p0.X);
        var centerX = (p0.X + p1.X) * 0.5f;
        var footerTop = EstimateDarkFooterTop(gray);
        if (footerTop < (int)(rows * 0.55))
            footerTop = (int)(rows * 0.78);
        // A short right seed is shorter than max(160, 0.18 W) and centred right of 0.5 W; its
        // search starts at max(footer top, 0.78 of the height). Other seeds start 12 rows above
        // the seed row, but not above the footer top.
        var shortRightSeed = span > 0f && span < Math.Max(160f, cols * 0.18f) && centerX > cols * 0.5f;
        var rowStart = shortRightSeed ? Math.Max(footerTop, (int)(rows * 0.78)) : Math.Max(footerTop, seedY - 12);
        var rowEnd = rows - 1;
        if (rowStart >= rowEnd)
            return;
        var colStart = Math.Max(0, (int)(cols * 0.45));

        var bestScore = -1d;
        var bestLeft = 0;
        var bestRight = 0;
        var bestRow = seedY;
        for (var threshold = 200; threshold >= 120; threshold -= 20)
        {
            for (var y = rowStart; y <= rowEnd; y++)
            {
                var runs = new List<(int Start, int End)>();
                var x = colStart;
                while (x < cols)
                {
                    if (gray.At<byte>(y, x) < threshold)
                    {
                        x++;
                        continue;
                    }

                    var start = x;
                    while (x < cols && gray.At<byte>(y, x) >= threshold)
                        x++;
                    var end = x - 1;
                    var length = end - start + 1;
                    // A run is kept when it is at least max(16, 0.012 W) and at most 0.35 W long;
                    // with W = 1000 that is 16 to 350 pixels.
                    if (length >= Math.Max(16, (int)(cols * 0.012)) && length <= (int)(cols * 0.35))
                        runs.Add((start, end));
                }

                if (runs.Count < 2)
                    continue;

                for (var i = 0; i < runs.Count; i++)
                {
                    for (var j = i + 1; j < runs.Count; j++)
                    {
                        var left = runs[i];
                        var right = runs[j];
                        if (left.Start > right.Start)
                            (left, right) = (right, left);
                        // Pair rules with W = 1000: the gap lies between 10 and 220 px, and the
                        // shorter run is at least 0.22 of the longer. The whole span lies between
                        // 64 and 520 px, with the right end at 720 or beyond and the left start at
                        // 480 or beyond. On the last three rows, spans above 350 are skipped.
                        var gap = right.Start - left.End;
                        if (gap < Math.Max(8, (int)(cols * 0.01)) || gap > Math.Max(180, (int)(cols * 0.22)))
                            continue;
                        var leftLength = left.End - left.Start + 1;
                        var rightLength = right.End - right.Start + 1;
                        var balance = (float)Math.Min(leftLength, rightLength) / Math.Max(leftLength, rightLength);
                        if (balance < 0.22f)
                            continue;
                        var total = right.End - left.Start + 1;
                        if (total < Math.Max(64, (int)(cols * 0.06)) || total > (int)(cols * 0.52))
                            continue;
                        // A normal seed of at least 80 px may not shrink below 92% of its span,
                        // and a short right seed must grow to at least 1.25 × its span.
                        if (!shortRightSeed && total < span * 0.92f && span >= 80f)
                            continue;
                        if (shortRightSeed && total < span * 1.25f)
                            continue;
                        if (right.End < cols * 0.72f || left.Start < cols * 0.48f)
                            continue;
                        if (y >= rows - 3 && total > cols * 0.35f)
                            continue;

                        // Score: total length × 2.2 plus balance × 140, minus 0.35 per row away
                        // from the seed. Then add 100 when the right end is beyond 0.9 W
                        // (otherwise 40), 60 when the left start is beyond 0.55 W, and 80 when the
                        // gap's midpoint is within max(40, span) of the seed centre. Example:
                        // total 300, balance 0.8, same row, right end beyond 0.9 W gives 660 + 112
                        // + 100 = 872 before the other bonuses.
                        var score = total * 2.2 + balance * 140d;
                        score -= Math.Abs(y - seedY) * 0.35;
                        score += right.End > cols * 0.9f ? 100 : 40;
                        score += left.Start > cols * 0.55f ? 60 : 0;
                        if (Math.Abs(0.5 * (left.End + right.Start) - centerX) < Math.Max(40d, span))
                            score += 80d;
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestLeft = left.Start;
                            bestRight = right.End;
                            bestRow = y;
                        }
                    }
                }
            }

            if (bestScore > 0 && (!shortRightSeed || bestRight - bestLeft >= span * 1.5f))
                break;
        }

        // If no pair was found, or its ends are 24 px or less apart, a short right seed falls back
        // to the longest single bright run near it; other seeds stay unchanged.
        if (bestScore <= 0 || bestRight <= bestLeft + 24)
        {
            if (shortRightSeed)
                TrySnapCloudGuideBrightRunPreferNearSeed(gray, ref p0, ref p1);
            return;
        }

        // The pair is applied only if it covers at least 95% of the seed span, so this step can
        // lengthen a seed but shorten it by at most 5%.
        if (bestRight - bestLeft >= span * 0.95f)
        {
            p0 = new Point2f(bestLeft, bestRow);
            p1 = new Point2f(bestRight, bestRow);
        }
    }

    /// <summary>
    /// Fallback for short right seeds. On each row from max(footer top, 0.8 of the height) up to
    /// row rows - 3, it measures the longest run at or above the threshold in the right half.
    /// Thresholds go from 200 down to 130 in steps of 20 and stop at the first that yields a
    /// positive score.
    /// </summary>
    private static void TrySnapCloudGuideBrightRunPreferNearSeed(Mat gray, ref Point2f p0, ref Point2f p1)
    {
        var rows = gray.Rows;
        var cols = gray.Cols;
        var seedY = (int)Math.Round((double)(0.5f * (p0.Y + p1.Y)));
        var span = Math.Abs(p1.X - p0.X);
        var rowStart = Math.Max(EstimateDarkFooterTop(gray), (int)(rows * 0.8));
        var colStart = Math.Max(0, (int)(cols * 0.5));
        var bestScore = -1d;
        var bestLeft = 0;
        var bestRight = 0;
        var bestRow = seedY;
        for (var threshold = 200; threshold >= 130; threshold -= 20)
        {
            for (var y = rowStart; y < rows - 2; y++)
            {
                var run = 0;
                var runStart = 0;
                var longest = 0;
                var longestStart = 0;
                var longestEnd = 0;
                for (var x = colStart; x < cols; x++)
                {
                    if (gray.At<byte>(y, x) >= threshold)
                    {
                        if (run == 0)
                            runStart = x;
                        run++;
                        if (run > longest)
                        {
                            longest = run;
                            longestStart = runStart;
                            longestEnd = x;
                        }
                    }
                    else
                    {
                        run = 0;
                    }
                }

                // A run counts when it is at least max(1.5 × seed span, 80, 0.12 W) long, starts
                // in the right half and is no longer than 0.48 W. Its score is its length minus
                // 0.5 per row from the seed, plus 40 when it ends beyond 0.88 W.
                var minRun = Math.Max((int)(span * 1.5f), Math.Max(80, (int)(cols * 0.12)));
                if (longest >= minRun && longestStart >= cols * 0.5 && longest <= (int)(cols * 0.48))
                {
                    var score = longest - Math.Abs(y - seedY) * 0.5;
                    score += longestEnd > cols * 0.88 ? 40 : 0;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestLeft = longestStart;
                        bestRight = longestEnd;
                        bestRow = y;
                    }
                }
            }

            if (bestScore > 0)
                break;
        }

        // The run replaces the seed only when it is at least 1.4 times as long; with a 100 px seed
        // it must reach 140 px.
        if (bestScore > 0 && bestRight - bestLeft >= span * 1.4f)
        {
            p0 = new Point2f(bestLeft, bestRow);
            p1 = new Point2f(bestRight, bestRow);
        }
    }

    /// <summary>
    /// For each column in [colStart, colEnd), counts the rows in [rowStart, rowEnd) whose grey
    /// level reaches the threshold; the array is indexed relative to colStart. A vertical tick mark
    /// shows up as a narrow column with a high count.
    /// </summary>
    private static float[] CountBrightPerColumn(Mat gray, int rowStart, int rowEnd, int colStart, int colEnd, int threshold)
    {
        var col = new float[colEnd - colStart];
        for (var y = rowStart; y < rowEnd; y++)
        {
            for (var x = colStart; x < colEnd; x++)
            {
                if (gray.At<byte>(y, x) >= threshold)
                    col[x - colStart]++;
            }
        }

        return col;
    }

    /// <summary>
    /// Scans for runs of adjacent columns whose count reaches peakH and reports the tallest column
    /// of each run (the first one on ties); runs wider than maxWidth are dropped. Example: counts
    /// [0, 3, 5, 3, 0] with peakH 2 and maxWidth 8 form one run of width 3 and give peak index 2.
    /// </summary>
    private static List<int> FindNarrowColumnPeaks(float[] col, float peakH, int maxWidth)
    {
        var peaks = new List<int>();
        var i = 0;
        while (i < col.Length)
        {
            if (col[i] < peakH)
            {
                i++;
                continue;
            }

            var end = i;
            var top = i;
            var topValue = col[i];
            while (end < col.Length && col[end] >= peakH)
            {
                if (col[end] > topValue)
                {
                    topValue = col[end];
                    top = end;
                }

                end++;
            }

            if (end - i <= maxWidth)
                peaks.Add(top);
            i = Math.Max(end, i + 1);
        }

        return peaks;
    }

    /// <summary>
    /// Greedy suppression: peaks are visited from highest count to lowest, and each is kept only if
    /// it is at least minSep from every kept peak; the result is returned in ascending position.
    /// Example: peaks 10 (count 5), 12 (count 7) and 30 (count 4) with minSep 4 keep 12 and 30.
    /// </summary>
    private static List<int> KeepSeparatedPeaks(List<int> peaks, float[] col, int minSep)
    {
        var kept = new List<int>();
        foreach (var peak in peaks.OrderByDescending(p => col[p]))
        {
            if (kept.All(q => Math.Abs(peak - q) >= minSep))
                kept.Add(peak);
        }

        kept.Sort();
        return kept;
    }

    /// <summary>
    /// Walks from origin in the given direction up to limit, inclusive, looking for the next tick.
    /// Columns below peakH are skipped until the distance exceeds 0.6 × pitch, which ends the
    /// search; the first column at or above peakH decides the outcome. With pitch 50, that bright
    /// run may span at most max(7, 17) = 17 in hi - lo, and its tallest column must lie within
    /// max(4, 14) = 14 px of a 50 px step from origin.
    /// </summary>
    private static bool TryStepToNeighbourTick(float[] col, float peakH, int origin, int direction, int limit, double pitch, out int tick)
    {
        tick = origin;
        for (var x = origin + direction; direction < 0 ? x >= limit : x <= limit; x += direction)
        {
            if (col[x] < peakH)
            {
                if ((x - origin) * direction > pitch * 0.6)
                    return false;
                continue;
            }

            var lo = x;
            while (lo > 0 && col[lo - 1] >= peakH)
                lo--;
            var hi = x;
            while (hi + 1 < col.Length && col[hi + 1] >= peakH)
                hi++;
            if (hi - lo > Math.Max(7, (int)(0.35 * pitch)))
                return false;

            var top = lo;
            var topValue = col[lo];
            for (var i = lo; i <= hi; i++)
            {
                if (col[i] > topValue)
                {
                    topValue = col[i];
                    top = i;
                }
            }

            if (Math.Abs((top - origin) * direction - pitch) > Math.Max(4d, 0.28 * pitch))
                return false;
            tick = top;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Widens a tick from its peak column toward neighbours whose count is at least 0.45 × peakH,
    /// by at most 6 columns each way, and returns the right or the left edge. An index outside the
    /// array, or a peak under half of peakH, is returned unchanged.
    /// </summary>
    private static int ExtendTickEdge(float[] col, float peakH, int peak, bool towardRight)
    {
        if (peak < 0 || peak >= col.Length || col[peak] < peakH * 0.5f)
            return peak;
        var lo = peak;
        while (lo > 0 && col[lo - 1] >= peakH * 0.45f && peak - lo < 6)
            lo--;
        var hi = peak;
        while (hi + 1 < col.Length && col[hi + 1] >= peakH * 0.45f && hi - peak < 6)
            hi++;
        return towardRight ? hi : lo;
    }

    /// <summary>
    /// Searches the footer band right of 0.42 W for an evenly spaced chain of vertical ticks, snaps
    /// p0 and p1 to its ends on one row and reports the tick count. Every threshold from 190 down
    /// to 120 in steps of 15 is evaluated and the best score over all of them is kept, unlike the
    /// bright-run searches, which stop early.
    /// </summary>
    private static bool TrySnapCloudGuideHitachiRightTicks(Mat gray, ref Point2f p0, ref Point2f p1, out int tickCount)
    {
        tickCount = 0;
        var rows = gray.Rows;
        var cols = gray.Cols;
        // The band spans from the estimated footer top to the bottom; with under 12 rows the
        // search fails.
        var footerTop = EstimateDarkFooterTop(gray);
        if (rows - footerTop < 12)
            return false;
        var colStart = Math.Max(0, (int)(cols * 0.42));
        var colEnd = cols;
        var rowStart = footerTop;
        var rowEnd = rows;
        var bandH = rowEnd - rowStart;
        var bandW = colEnd - colStart;
        if (bandH < 10 || bandW < 40)
            return false;

        var bestScore = -1d;
        var bestLeft = 0;
        var bestRight = 0;
        var bestTicks = 0;
        var bestRow = footerTop + bandH / 3;
        for (var threshold = 190; threshold >= 120; threshold -= 15)
        {
            var col = CountBrightPerColumn(gray, rowStart, rowEnd, colStart, colEnd, threshold);
            var maxCol = col.Max();
            if (maxCol < 1.5f)
                continue;
            // Peaks must reach 18% of the tallest column (at least 1.2), be at most 8 columns wide
            // and lie at least max(4, min(12, bandW / 70)) apart; with fewer than four peaks this
            // threshold is skipped.
            var peakH = Math.Max(1.2f, 0.18f * maxCol);
            var ticks = KeepSeparatedPeaks(FindNarrowColumnPeaks(col, peakH, 8), col, Math.Max(4, Math.Min(12, bandW / 70)));
            if (ticks.Count < 4)
                continue;

            var maxPitch = Math.Max(90, (int)(cols * 0.12));
            for (var a = 0; a < ticks.Count; a++)
            {
                // Each pair made of a peak and one of the next eleven peaks defines a trial pitch
                // between 8 and max(90, 0.12 W) px. The chain grows both ways with ticks within
                // max(2, 0.18 × pitch) of the expected position. Example: pitch 40 gives a
                // tolerance of 7, so a tick at 118 extends a chain expecting 120.
                for (var b = a + 1; b < Math.Min(ticks.Count, a + 12); b++)
                {
                    var pitch = ticks[b] - ticks[a];
                    if (pitch < 8 || pitch > maxPitch)
                        continue;
                    var tolerance = Math.Max(2, (int)(0.18 * pitch));
                    var chain = new List<int> { ticks[a], ticks[b] };
                    var expected = ticks[b] + pitch;
                    // Growth to the right stops once a tick lies more than 0.7 × pitch past the
                    // expected position, and growth to the left once one lies that far before it;
                    // ticks in between that miss the tolerance are skipped.
                    for (var k = b + 1; k < ticks.Count; k++)
                    {
                        var t = ticks[k];
                        if (Math.Abs(t - expected) <= tolerance)
                        {
                            chain.Add(t);
                            expected = t + pitch;
                        }
                        else if (t > expected + pitch * 0.7)
                        {
                            break;
                        }
                    }

                    expected = ticks[a] - pitch;
                    for (var k = a - 1; k >= 0; k--)
                    {
                        var t = ticks[k];
                        if (Math.Abs(t - expected) <= tolerance)
                        {
                            chain.Insert(0, t);
                            expected = t - pitch;
                        }
                        else if (t < expected - pitch * 0.7)
                        {
                            break;
                        }
                    }

                    // A chain needs four ticks, a span between max(36, 0.06 W) and 0.58 W, and a
                    // start at or beyond 0.35 W. Chains starting beyond 0.48 W need 7 ticks when
                    // they span more than 0.18 W, and 9 ticks when they span more than 0.28 W.
                    if (chain.Count < 4)
                        continue;
                    var chainSpan = chain[chain.Count - 1] - chain[0];
                    if (chainSpan < Math.Max(36, (int)(cols * 0.06)) || chainSpan > (int)(cols * 0.58))
                        continue;
                    var chainLeftAbs = colStart + chain[0];
                    if (chainLeftAbs < cols * 0.35f)
                        continue;
                    if (chainLeftAbs > cols * 0.48 && chainSpan > cols * 0.18 && chain.Count < 7)
                        continue;
                    if (chainLeftAbs > cols * 0.48 && chainSpan > cols * 0.28 && chain.Count < 9)
                        continue;

                    // The ends are then pushed outward by up to three more ticks per side, within
                    // 2.2 average pitches, and widened to the edges of the end ticks.
                    double avgPitch = chainSpan / Math.Max(1, chain.Count - 1);
                    var left = chain[0];
                    var right = chain[chain.Count - 1];
                    var leftLimit = Math.Max(0, left - (int)(avgPitch * 2.2));
                    for (var step = 0; step < 3; step++)
                    {
                        if (!TryStepToNeighbourTick(col, peakH, left, -1, leftLimit, avgPitch, out var next))
                            break;
                        left = next;
                    }

                    var rightLimit = Math.Min(bandW - 1, right + (int)(avgPitch * 2.2));
                    for (var step = 0; step < 3; step++)
                    {
                        if (!TryStepToNeighbourTick(col, peakH, right, 1, rightLimit, avgPitch, out var next))
                            break;
                        right = next;
                    }

                    left = ExtendTickEdge(col, peakH, left, false);
                    right = ExtendTickEdge(col, peakH, right, true);
                    chainSpan = right - left;
                    // The tick count is the chain size plus one for each end that moved outward,
                    // raised to span / average pitch + 1 when that is larger. Example: a 300 px
                    // span with a 30 px pitch gives at least 11.
                    var tickTotal = chain.Count
                                    + (left < chain[0] ? 1 : 0)
                                    + (right > chain[chain.Count - 1] ? 1 : 0);
                    var ticksByPitch = (int)Math.Round(chainSpan / Math.Max(1d, avgPitch)) + 1;
                    if (ticksByPitch > tickTotal)
                        tickTotal = ticksByPitch;
                    var leftAbs = colStart + left;
                    var rightAbs = colStart + right;
                    // Results whose left end lies within 0.40 W after the extension are dropped.
                    if (leftAbs <= cols * 0.4f)
                        continue;

                    // Bar row: within the top two thirds of the band (at least 8 rows), the row
                    // with the largest sum across the span among rows whose mean is at most 120.
                    // Without such a row, a default near 0.28 of the band height is used.
                    var defaultRow = rowStart + Math.Max(2, Math.Min(bandH / 2, (int)(bandH * 0.28)));
                    var bestRowSum = -1d;
                    var barRow = defaultRow;
                    for (var y = rowStart; y < Math.Min(rowEnd, rowStart + Math.Max(8, bandH * 2 / 3)); y++)
                    {
                        var rowSum = 0d;
                        for (var x = leftAbs; x <= rightAbs; x++)
                            rowSum += gray.At<byte>(y, x);
                        if (rowSum / Math.Max(1, rightAbs - leftAbs + 1) <= 120d && rowSum > bestRowSum)
                        {
                            bestRowSum = rowSum;
                            barRow = y;
                        }
                    }

                    // Score: span × 14 plus ticks × 90. Add 400 for exactly 11 ticks, 220 for 9–12
                    // or 40 for 7–8, and subtract 280 for fewer. Add 140 or 70 when the right end
                    // passes 0.88 W or 0.78 W, add 50 or subtract 100 by whether the left end
                    // passes 0.45 W, and add 40 or subtract 20 by whether the bar row is in the
                    // upper 55% of the band. Example: 300 px and 11 ticks give 4200 + 990 + 400 =
                    // 5590 before the position terms.
                    var score = chainSpan * 14d + tickTotal * 90d;
                    if (tickTotal == 11)
                        score += 400d;
                    else if (tickTotal >= 9 && tickTotal <= 12)
                        score += 220d;
                    else if (tickTotal >= 7)
                        score += 40d;
                    else
                        score -= 280d;
                    score += rightAbs > cols * 0.88 ? 140 : rightAbs > cols * 0.78 ? 70 : 0;
                    score += leftAbs > cols * 0.45 ? 50 : -100;
                    score += barRow - footerTop < bandH * 0.55 ? 40 : -20;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestLeft = leftAbs;
                        bestRight = rightAbs;
                        bestTicks = tickTotal;
                        bestRow = barRow;
                    }
                }
            }
        }

        // The snap is applied only with a positive score, a span over 24 px and at least four
        // ticks; otherwise p0 and p1 are untouched.
        if (bestScore <= 0 || bestRight <= bestLeft + 24 || bestTicks < 4)
            return false;
        tickCount = bestTicks;
        p0 = new Point2f(bestLeft, bestRow);
        p1 = new Point2f(bestRight, bestRow);
        return true;
    }

    /// <summary>
    /// Searches the left footer for a short group of evenly spaced ticks starting near the left
    /// edge and snaps p0 and p1 to it. The band runs from the footer top (0.86 of the height when
    /// fewer than 10 rows remain) over about 85% of the remaining rows. Columns cover max(48, 0.48
    /// W) from the left.
    /// </summary>
    private static bool TrySnapCloudGuidePhenomLeftTicks(Mat? gray, ref Point2f p0, ref Point2f p1)
    {
        if (gray == null || gray.Empty())
            return false;
        var rows = gray.Rows;
        var cols = gray.Cols;
        var footerTop = EstimateDarkFooterTop(gray);
        if (rows - footerTop < 10)
            footerTop = Math.Max(0, (int)(rows * 0.86));
        var colStart = 0;
        var colEnd = Math.Max(48, (int)(cols * 0.48));
        var rowStart = footerTop;
        var rowEnd = Math.Min(rows, footerTop + Math.Max(16, (int)((rows - footerTop) * 0.85)));
        var bandH = rowEnd - rowStart;
        var bandW = colEnd - colStart;
        if (bandH < 8 || bandW < 36)
            return false;

        var seedSpan = Math.Abs(p1.X - p0.X);
        var bestScore = -1d;
        var bestLeft = 0;
        var bestRight = 0;
        var bestRow = rowStart + bandH / 3;
        for (var threshold = 200; threshold >= 120; threshold -= 20)
        {
            var col = CountBrightPerColumn(gray, rowStart, rowEnd, colStart, colEnd, threshold);
            var maxCol = col.Max();
            if (maxCol < 1.2f)
                continue;
            var peakH = Math.Max(1f, 0.16f * maxCol);
            // Peaks must reach 16% of the tallest column (at least 1), be at most 6 columns wide
            // and lie at least max(3, min(10, bandW / 90)) apart; at least three are needed.
            var ticks = KeepSeparatedPeaks(FindNarrowColumnPeaks(col, peakH, 6), col, Math.Max(3, Math.Min(10, bandW / 90)));
            if (ticks.Count < 3)
                continue;

            for (var a = 0; a < ticks.Count; a++)
            {
                // Groups are runs of 3 to 9 consecutive peaks whose first peak lies within 0.2 W
                // and whose span lies between max(28, 0.04 W) and 0.42 W.
                for (var b = a + 2; b < Math.Min(ticks.Count, a + 9); b++)
                {
                    var group = ticks.GetRange(a, b - a + 1);
                    if (group[0] > (int)(cols * 0.2))
                        continue;
                    var groupSpan = group[group.Count - 1] - group[0];
                    if (groupSpan < Math.Max(28, (int)(cols * 0.04)) || groupSpan > (int)(cols * 0.42))
                        continue;

                    var gaps = new List<double>();
                    for (var k = 1; k < group.Count; k++)
                        gaps.Add(group[k] - group[k - 1]);
                    gaps.Sort();
                    // The median gap must lie between 4 and max(90, 0.14 W). Irregularity, the
                    // mean absolute deviation from the median divided by the median, must not
                    // exceed 0.35. Example: gaps 20, 20, 26 give median 20 and irregularity 6 / 3
                    // / 20 = 0.1.
                    var medianGap = gaps[gaps.Count / 2];
                    if (medianGap < 4d || medianGap > Math.Max(90d, cols * 0.14))
                        continue;
                    var irregularity = 0d;
                    foreach (var gap in gaps)
                        irregularity += Math.Abs(gap - medianGap);
                    irregularity = irregularity / gaps.Count / medianGap;
                    if (irregularity > 0.35)
                        continue;

                    // Rows with at least max(6, 0.25 × span) bright pixels across the group are
                    // collected, and the median such row becomes the bar row; a group without any
                    // is skipped.
                    var barRows = new List<int>();
                    for (var y = rowStart; y < rowEnd; y++)
                    {
                        var bright = 0;
                        for (var x = colStart + group[0]; x <= colStart + group[group.Count - 1]; x++)
                        {
                            if (gray.At<byte>(y, x) >= threshold)
                                bright++;
                        }

                        if (bright >= Math.Max(6, (int)(0.25 * groupSpan)))
                            barRows.Add(y);
                    }

                    if (barRows.Count == 0)
                        continue;
                    barRows.Sort();
                    var barRow = barRows[barRows.Count / 2];
                    var left = colStart + group[0];
                    var right = colStart + group[group.Count - 1];
                    // Ends are padded outward by 15% of the median gap, so a median gap of 20 adds
                    // 3 px per side.
                    var pad = (int)Math.Round(medianGap * 0.15);
                    left = Math.Max(0, left - pad);
                    right = Math.Min(colEnd - 1, right + pad);
                    // Score: span × 12 plus 70 per tick minus irregularity × 200. Add 160 when the
                    // left end is within 0.12 W, 160 for 4–7 ticks, and 80 when the group is at
                    // least 90% of the seed span. Example: span 120 with 6 ticks and irregularity
                    // 0.1 gives 1440 + 420 - 20 = 1840 before bonuses.
                    var score = groupSpan * 12d + group.Count * 70d - irregularity * 200d;
                    score += left < cols * 0.12 ? 160 : 0;
                    if (4 <= group.Count && group.Count <= 7)
                        score += 160d;
                    if (groupSpan + 1 >= seedSpan * 0.9)
                        score += 80d;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestLeft = left;
                        bestRight = right;
                        bestRow = barRow;
                    }
                }
            }
        }

        // A best score under 180 fails. The right end is then clipped to 0.38 W, and the result
        // must still be wider than 20 px and centred within 0.40 W.
        if (bestScore < 180d || bestRight <= bestLeft + 20)
            return false;
        if (bestRight > (int)(cols * 0.38))
            bestRight = (int)(cols * 0.38);
        if (bestRight <= bestLeft + 20 || (bestLeft + bestRight) * 0.5 > cols * 0.4)
            return false;
        p0 = new Point2f(bestLeft, bestRow);
        p1 = new Point2f(bestRight, bestRow);
        return true;
    }

    /// <summary>
    /// Finds the longest bright horizontal run per row and snaps the seed to the best-scoring one.
    /// A left search covers columns 0 to max(40, 0.38 W) and tries a band around the seed row
    /// before the whole area below 0.78 of the height. A right search covers columns from 0.45 W in
    /// the band below the footer top.
    /// </summary>
    private static void TrySnapCloudGuideBrightRun(Mat gray, ref Point2f p0, ref Point2f p1, bool searchLeft)
    {
        var rows = gray.Rows;
        var cols = gray.Cols;
        var seedY = (int)Math.Round((p0.Y + p1.Y) * 0.5);
        var footerTop = EstimateDarkFooterTop(gray);
        var bandTop = searchLeft
            ? Math.Max(0, Math.Min(rows - 8, (int)(rows * 0.78)))
            : Math.Max(0, Math.Min(rows - 8, footerTop));
        var bandBottom = rows;
        var bands = searchLeft
            ? new[] { (Top: Math.Max(bandTop, seedY - 24), Bottom: Math.Min(rows, seedY + 28)), (Top: bandTop, Bottom: bandBottom) }
            : new[] { (Top: bandTop, Bottom: bandBottom) };
        // Within each band, thresholds 200 down to 140 in steps of 20 are tried; the first band
        // yielding a positive score ends the search.
        var colStart = searchLeft ? 0 : Math.Max(0, (int)(cols * 0.45));
        var colEnd = searchLeft ? Math.Max(40, (int)(cols * 0.38)) : cols;
        var bestScore = -1d;
        var bestRow = 0;
        var bestLeft = 0;
        var bestRight = 0;
        foreach (var (top, bottom) in bands)
        {
            if (bottom - top < 4)
                continue;
            for (var threshold = 200; threshold >= 140; threshold -= 20)
            {
                for (var y = top; y < bottom; y++)
                {
                    var run = 0;
                    var runStart = 0;
                    var longest = 0;
                    var longestStart = 0;
                    var longestEnd = 0;
                    for (var x = colStart; x < colEnd; x++)
                    {
                        if (gray.At<byte>(y, x) >= threshold)
                        {
                            if (run == 0)
                                runStart = x;
                            run++;
                            if (run > longest)
                            {
                                longest = run;
                                longestStart = runStart;
                                longestEnd = x;
                            }
                        }
                        else
                        {
                            run = 0;
                        }
                    }

                    // A run shorter than max(36, 0.06 W) is ignored; with W = 1000 that is 60 px.
                    if (longest < Math.Max(36, (int)(cols * 0.06)))
                        continue;

                    var mean = 0d;
                    var above = 0d;
                    var below = 0d;
                    var length = Math.Max(1, longestEnd - longestStart + 1);
                    for (var x = longestStart; x <= longestEnd; x++)
                    {
                        mean += gray.At<byte>(y, x);
                        if (y > 0)
                            above += gray.At<byte>(y - 1, x);
                        if (y + 1 < rows)
                            below += gray.At<byte>(y + 1, x);
                    }

                    mean /= length;
                    above = y > 0 ? above / length : mean;
                    below = y + 1 < rows ? below / length : mean;
                    // The run's mean must be at least 140. A right search also requires the row to
                    // lie at or below the footer top, and rejects rows whose neighbours above and
                    // below both average more than 90.
                    if (mean < 140d)
                        continue;
                    if (!searchLeft && (y < footerTop || (above > 90d && below > 90d)))
                        continue;

                    // Score: run length minus 0.35 per row from the seed. On the left side, add 40
                    // for a start within 0.12 W. On the right side, add 50 for an end beyond 0.82
                    // W, 30 for a start beyond 0.5 W and 40 within the bottom 12% of rows. Every
                    // row from 0.88 of the height down also gets 25.
                    var score = longest - Math.Abs(y - seedY) * 0.35;
                    if (searchLeft)
                    {
                        score += longestStart < cols * 0.12 ? 40 : 0;
                    }
                    else
                    {
                        score += longestEnd > cols * 0.82 ? 50 : 0;
                        score += longestStart > cols * 0.5 ? 30 : 0;
                        score += rows - y < rows * 0.12 ? 40 : 0;
                    }

                    if (y >= (int)(rows * 0.88))
                        score += 25d;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestRow = y;
                        bestLeft = longestStart;
                        bestRight = longestEnd;
                    }
                }
            }

            if (bestScore > 0)
                break;
        }

        if (bestScore <= 0 || bestRight <= bestLeft + 20)
            return;
        var seedSpan = Math.Abs(p1.X - p0.X);
        var newSpan = bestRight - bestLeft;
        var tinySeed = searchLeft
            ? seedSpan < cols * 0.1
            : seedSpan < cols * 0.1 && newSpan >= Math.Max(seedSpan * 1.2, cols * 0.1);
        // The run replaces the seed when it keeps 85% of the seed span, or when the seed is tiny:
        // under 0.1 W, and on the right the run must then also reach max(1.2 × seed, 0.1 W). It
        // must stay on the seed's side: seeds centred before 0.42 W need a result before 0.5 W,
        // others a result from 0.45 W on.
        if (newSpan >= seedSpan * 0.85 || tinySeed)
        {
            var newCenter = (bestLeft + bestRight) * 0.5;
            var seedCenter = (p0.X + p1.X) * 0.5;
            if ((seedCenter < cols * 0.42 && newCenter < cols * 0.5)
                || (seedCenter >= cols * 0.42 && newCenter >= cols * 0.45))
            {
                p0 = new Point2f(bestLeft, bestRow);
                p1 = new Point2f(bestRight, bestRow);
            }
        }
    }

    /// <summary>
    /// Entry point used by the cloud confirmation; it delegates to the footer snap, which handles
    /// seeds on either side.
    /// </summary>
    private static void TrySnapCloudGuideToLeftWhiteScaleBar(Mat? bgrOrGray, ref Point2f p0, ref Point2f p1)
    {
        TrySnapCloudGuideToFooterScaleBar(bgrOrGray, ref p0, ref p1);
    }

    /// <summary>
    /// Confirms a scale bar reported by the cloud detector. The coordinates, given for a detection
    /// image of detectSrcW × detectSrcH, are scaled to the exported PNG, possibly snapped,
    /// confirmed by the user and handed to the deferred line-length step. onSessionEnd runs once:
    /// on the guard failure, in the finally block, or after a successful hand-off from the deferred
    /// step. Example: a 1000 px detection width and a 2000 px export double the x coordinates, so
    /// 100–300 becomes 200–600.
    /// </summary>
    public static void BeginConfirmAfterCloudDetection(
        ForeignPowerPointApp? app,
        Microsoft.Office.Interop.PowerPoint.Slide? slide,
        Microsoft.Office.Interop.PowerPoint.Shape? targetPic,
        string tmpExportPath,
        string footerOcrText,
        double barNmGuess,
        int barX0,
        int barX1,
        int barYFull,
        int detectSrcW,
        int detectSrcH,
        double reportedBarPx,
        string method,
        string calSource = "cloud-semlab",
        Action? onSessionEnd = null)
    {
        // This guard returns outside the try block, so it runs the callback itself; the finally
        // block below only covers later exits.
        if (app == null || slide == null || targetPic == null || string.IsNullOrEmpty(tmpExportPath) || !File.Exists(tmpExportPath))
        {
            try
            {
                onSessionEnd?.Invoke();
            }
            catch
            {
                /* ignore */
            }

            MessageBox.Show("标定确认无法启动：导出图无效。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Mat? src = null;
        try
        {
            src = Cv2.ImRead(tmpExportPath, ImreadModes.Color);
            if (src == null || src.Empty())
            {
                MessageBox.Show("无法读取导出图以进行确认。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                TryDeleteTempFileIfExists(tmpExportPath);
                return;
            }

            var scaleX = detectSrcW > 0 ? (double)src.Width / detectSrcW : 1d;
            var scaleY = detectSrcH > 0 ? (double)src.Height / detectSrcH : 1d;
            Point2f p0;
            Point2f p1;
            // Usable coordinates need more than 2 px of span and a positive row; the row is
            // clamped into the image after scaling.
            if (barX1 > barX0 + 2 && barYFull > 0)
            {
                var x0 = (float)(barX0 * scaleX);
                var x1 = (float)(barX1 * scaleX);
                var y = (float)(barYFull * scaleY);
                y = Math.Max(0f, Math.Min(src.Height - 1f, y));
                p0 = new Point2f(x0, y);
                p1 = new Point2f(x1, y);
            }
            else
            {
                // Without usable coordinates, a segment is made up at 0.92 of the height and
                // centred at 0.55 W. Its half-length is half the reported length when that exceeds
                // 2 px, otherwise max(40, 0.12 W). Example: a 2000 px export with no reported
                // length spans 860–1340.
                var y = (float)(src.Height * 0.92);
                var half = reportedBarPx > 2d ? (float)(reportedBarPx * scaleX * 0.5) : Math.Max(40f, src.Width * 0.12f);
                var centerX = src.Width * 0.55f;
                p0 = new Point2f(Math.Max(0f, centerX - half), y);
                p1 = new Point2f(Math.Min(src.Width - 1f, centerX + half), y);
            }

            // Coordinates with more than 20 px of span, a positive row and a reported length of at
            // least 20 px are used as given; all others go through the footer snap.
            var trustedBar = barX1 > barX0 + 20 && barYFull > 0 && reportedBarPx >= 20d;
            if (!trustedBar)
                TrySnapCloudGuideToLeftWhiteScaleBar(src, ref p0, ref p1);

            // Only the horizontal extent is measured, since the seed and every snap result put
            // both ends on one row.
            var lineLenPx = Math.Abs(p1.X - p0.X);
            var scaleSuggestion = barNmGuess > 0 ? FormatNmGuess(barNmGuess) : string.Empty;
            SemOcrConfirmWindow confirm;
            double nmConf;
            // Cancelling offers Yes to reopen and No to quit, with no manual fallback on this
            // path; unparseable text reopens the window with the user's text as the suggestion.
            while (true)
            {
                confirm = new SemOcrConfirmWindow(footerOcrText ?? string.Empty, scaleSuggestion, string.Empty, string.Empty, null, "cloud");
                if (!WpfWindowHelper.ShowDialog(confirm, null).GetValueOrDefault())
                {
                    if (MessageBox.Show("已取消比例尺确认。\n\n是 = 重新打开确认窗\n否 = 退出标定", ProductBrand.Caption("标定"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        continue;
                    SafeDisposeMatCont(src);
                    src = null;
                    TryDeleteTempFileIfExists(tmpExportPath);
                    return;
                }

                if (SemPhysicalLengthParser.TryParsePhysicalNanometers(confirm.ConfirmedScaleText, out nmConf))
                    break;
                MessageBox.Show("无法解析比例尺文字，请输入如 100 um 或 500 nm，然后重试。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                scaleSuggestion = confirm.ConfirmedScaleText ?? scaleSuggestion;
            }

            var labelText = confirm.ConfirmedScaleText.Trim();
            // Older tagged guide lines are removed before the new one is drawn, coloured according
            // to calSource.
            DeleteCalibrationGuideLineIfAny(slide);
            if (InsertCalibrationGuideLine(slide, targetPic, src.Width, src.Height, p0, p1, calSource) == null)
            {
                MessageBox.Show("无法在幻灯片上插入橙色参考线。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SafeDisposeMatCont(src);
                src = null;
                TryDeleteTempFileIfExists(tmpExportPath);
                return;
            }

            // The image is copied into a Mat owned by the deferred step, and src is released right
            // away instead of waiting for the finally block.
            var matCont = new Mat();
            try
            {
                src.CopyTo(matCont);
            }
            catch
            {
                matCont.Dispose();
                MessageBox.Show("无法复制图像数据以继续标定。", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SafeDisposeMatCont(src);
                src = null;
                TryDeleteTempFileIfExists(tmpExportPath);
                return;
            }

            SafeDisposeMatCont(src);
            src = null;
            ScheduleDeferredLineLengthAdjust(app, slide, targetPic, matCont, lineLenPx, nmConf, labelText, tmpExportPath,
                string.IsNullOrWhiteSpace(calSource) ? "cloud-semlab" : calSource, onSessionEnd);
            // Ownership of the callback has passed to the deferred step, so it is cleared to keep
            // the finally block from calling it a second time.
            onSessionEnd = null;
        }
        catch (Exception ex)
        {
            MessageBox.Show("标定确认失败：" + ex.Message, ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            TryDeleteTempFileIfExists(tmpExportPath);
        }
        finally
        {
            // Disposes src if an exit left it set, and runs the callback when it was not handed
            // over; callback exceptions are swallowed.
            SafeDisposeMatCont(src);
            try
            {
                onSessionEnd?.Invoke();
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Maps a calibration source label to the route shown in the line window. A label containing
    /// "cloud" (case-insensitive) gives "cloud"; one containing "auto", "opencv" or "local" gives
    /// "local"; anything else, such as "manual" or blank, gives null. Example: "cloud-semlab" gives
    /// "cloud".
    /// </summary>
    private static string? ResolveRecognitionSource(string? calSource)
    {
        if (string.IsNullOrWhiteSpace(calSource))
            return null;
        if (calSource.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0)
            return "cloud";
        if (calSource.IndexOf("auto", StringComparison.OrdinalIgnoreCase) >= 0
            || calSource.IndexOf("opencv", StringComparison.OrdinalIgnoreCase) >= 0
            || calSource.IndexOf("local", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "local";
        }

        return null;
    }

    /// <summary>
    /// Defers the line-length confirmation with two chained one-shot WinForms timers of 50 ms. The
    /// first opens and registers the confirmation window next to the picture. Closing the window
    /// starts the second, which runs the continuation outside the Closed event. The final length is
    /// read from the slide after the window closes, so any edits the user makes to the guide line
    /// in the meantime are what gets measured.
    /// </summary>
    private static void ScheduleDeferredLineLengthAdjust(
        ForeignPowerPointApp app,
        Microsoft.Office.Interop.PowerPoint.Slide slide,
        Microsoft.Office.Interop.PowerPoint.Shape targetPic,
        Mat matCont,
        double openCvLineLenPx,
        double nmConf,
        string labelText,
        string tmpExportPath,
        string calSource = "auto",
        Action? onSessionEnd = null)
    {
        // A one-element array lets the window and the continuation share one picture reference.
        var picHolder = new[] { targetPic };
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, ev) =>
        {
            // Stopping and disposing inside the handler makes the timer fire only once.
            timer.Stop();
            timer.Dispose();
            try
            {
                // PowerPoint is brought to the front before the window appears; failures are
                // ignored.
                app.Activate();
            }
            catch
            {
                /* ignore */
            }

            var waitForm = new SemSlideLineLengthConfirmWindow(openCvLineLenPx, ResolveRecognitionSource(calSource));
            // Registering first closes any window left from an earlier calibration.
            RegisterLineLengthConfirmForm(waitForm);
            waitForm.Closed += (_, __) =>
            {
                var accepted = waitForm.UserAccepted;
                // The static field is cleared only when it still refers to this window, so a newer
                // registration is not lost.
                if (ReferenceEquals(_lineLengthConfirmForm, waitForm))
                    _lineLengthConfirmForm = null;
                var deferTimer = new System.Windows.Forms.Timer { Interval = 50 };
                deferTimer.Tick += (s2, ev2) =>
                {
                    deferTimer.Stop();
                    deferTimer.Dispose();
                    ContinueSemCalibrationAfterLineConfirm(app, slide, picHolder, matCont, nmConf, labelText, tmpExportPath, accepted, calSource, onSessionEnd);
                };
                deferTimer.Start();
            };
            waitForm.ShowOnPowerPoint(app, picHolder[0]);
        };
        timer.Start();
    }

    /// <summary>
    /// Runs after the line window closes. Rejection removes the guide line, disposes the image and
    /// deletes the temp file. Acceptance measures the tagged guide line in exported pixels, divides
    /// the confirmed length by it and passes everything to CompleteSemCalibrationWriteBack.
    /// Example: 1000 nm over a 250 px line gives 4 nm/px. onSessionEnd runs in the finally block on
    /// every outcome.
    /// </summary>
    private static void ContinueSemCalibrationAfterLineConfirm(
        ForeignPowerPointApp deferredApp,
        Microsoft.Office.Interop.PowerPoint.Slide slide,
        Microsoft.Office.Interop.PowerPoint.Shape[] picHolder,
        Mat matCont,
        double nmConf,
        string labelText,
        string tmpExportPath,
        bool accepted,
        string calSource = "auto",
        Action? onSessionEnd = null)
    {
        try
        {
            if (!accepted)
            {
                DeleteCalibrationGuideLineIfAny(slide);
                SafeDisposeMatCont(matCont);
                TryDeleteTempFileIfExists(tmpExportPath);
                return;
            }

            // The guide line is found by its tag rather than by selection, so it must still be on
            // the slide; its length is converted with the ratio of image width to picture width.
            if (!TryFindCalibrationGuideLine(slide, out var guideLine)
                || !TryGetLineVectorLengthInSourcePixels(guideLine, picHolder[0], matCont.Width, out var linePx))
            {
                MessageBox.Show(
                    UiLanguageStore.UiText(
                        "未找到可测量的参考线，或线长无效。请保留橙色/蓝色参考线后重试。",
                        "No measurable reference line was found, or the line length is invalid. Keep the orange/blue guide line and try again."),
                    ProductBrand.Caption("标定"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                DeleteCalibrationGuideLineIfAny(slide);
                SafeDisposeMatCont(matCont);
                TryDeleteTempFileIfExists(tmpExportPath);
                return;
            }

            // The guide line is removed before the write-back so it is not left over the replaced
            // picture.
            DeleteCalibrationGuideLineIfAny(slide);
            var detectedLineLenPx = linePx;
            var nmpp = nmConf / linePx;
            // The line's left edge and vertical middle, as fractions of the picture size, set
            // where the reference bar goes; a failed read leaves both at 0.
            TryGetGuideLinePlacementRelativeToPicture(guideLine, picHolder[0], out var relX1, out var relLineY);
            CompleteSemCalibrationWriteBack(deferredApp, slide, picHolder, nmpp,
                string.IsNullOrWhiteSpace(calSource) ? "auto" : calSource,
                labelText, nmConf, detectedLineLenPx, relX1, relLineY, matCont, tmpExportPath, false);
        }
        catch (Exception ex)
        {
            // Exceptions from the write-back, including from picture replacement, end up here, and
            // the temp file is deleted here as well.
            MessageBox.Show("Calibration failed: " + ex.Message, ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            TryDeleteTempFileIfExists(tmpExportPath);
        }
        finally
        {
            try
            {
                onSessionEnd?.Invoke();
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Null-safe dispose that swallows exceptions, used for both the source image and its copy.
    /// </summary>
    private static void SafeDisposeMatCont(Mat? m)
    {
        try
        {
            m?.Dispose();
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Delete that tolerates a null path or missing file and swallows exceptions; every exit path
    /// that owns a temp export uses it.
    /// </summary>
    private static void TryDeleteTempFileIfExists(string? path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Final step of the automatic and cloud paths: it validates the inputs, asks for a bottom
    /// crop, replaces the picture with the cropped image tagged with nm per pixel, and inserts the
    /// calibrated bar. matForCrop and tmpExportPath are always released in the finally block. The
    /// success message appears only after cleanup, and only when the method got past validation,
    /// crop and replacement without returning early.
    /// </summary>
    private static void CompleteSemCalibrationWriteBack(
        ForeignPowerPointApp app,
        Microsoft.Office.Interop.PowerPoint.Slide slide,
        Microsoft.Office.Interop.PowerPoint.Shape[]? targetPicHolder,
        double nmpp,
        string calSource,
        string labelForBar,
        double refNmForBar,
        double detectedLineLenPx,
        float guideRelX1,
        float guideRelLineY,
        Mat? matForCrop,
        string tmpExportPath,
        bool silentAutoCrop = false)
    {
        var completed = false;
        try
        {
            if (targetPicHolder == null || targetPicHolder.Length < 1 || targetPicHolder[0] == null)
            {
                MessageBox.Show("The calibration value is invalid.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (matForCrop == null || matForCrop.Empty())
            {
                MessageBox.Show("The calibration value is invalid.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (nmpp <= 0 || double.IsNaN(nmpp) || double.IsInfinity(nmpp))
            {
                MessageBox.Show("The calibration value is invalid.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A false result with userCancelled set means the user cancelled the crop dialog and
            // gets a message; other false results return silently.
            if (!TryConfirmAndCreateCroppedMat(app, matForCrop, out var cropped, out var userCancelled, silentAutoCrop))
            {
                if (userCancelled)
                    MessageBox.Show("Calibration was cancelled and the image was left unchanged.", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The crop is a separate Mat from matForCrop, so it has its own using and both are
            // released.
            using (cropped)
            {
                if (cropped == null || cropped.Empty())
                {
                    MessageBox.Show("The calibration value is invalid.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var cleanPng = Path.Combine(Path.GetTempPath(), "evneria-clean-" + Guid.NewGuid().ToString("N") + ".png");
                Microsoft.Office.Interop.PowerPoint.Shape? newPic = null;
                try
                {
                    try
                    {
                        var pres = ((_Slide)slide).Parent as Presentation;
                        if (pres != null)
                            PictureVaultStore.TryIngestPrecalSnapshot(pres, slide, targetPicHolder[0], out _);
                    }
                    catch
                    {
                        /* ignore */
                    }

                    Cv2.ImWrite(cleanPng, cropped);
                    newPic = ReplacePictureKeepLayout(slide, targetPicHolder[0], cleanPng, cropped.Width, cropped.Height, nmpp, calSource);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(cleanPng))
                            File.Delete(cleanPng);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }

                // Cropping removes bottom rows only, so the source width tag equals the guide
                // line's image width and its pixel length maps directly. Example: a 250 px line on
                // a 1000 px wide source shown 400 pt wide becomes 100 pt.
                if (newPic != null
                    && refNmForBar > 0
                    && SemImageIntrinsicsTags.TryGetNmPerPixel(newPic, out var nmPerPixel)
                    && SemImageIntrinsicsTags.TryGetSourcePixelSize(newPic, out var srcW, out _))
                {
                    float barLengthPt;
                    // The detected guide length is used when above 2 px; otherwise the bar is
                    // derived from the reference length and nm per pixel.
                    if (detectedLineLenPx > 2 && srcW > 0)
                        barLengthPt = (float)(detectedLineLenPx * (newPic.Width / srcW));
                    else
                        barLengthPt = (float)(refNmForBar / nmPerPixel * (newPic.Width / srcW));
                    if (barLengthPt < 2f)
                        barLengthPt = 2f;
                    var maxLengthPt = newPic.Width - 24f;
                    if (barLengthPt > maxLengthPt)
                        barLengthPt = Math.Max(8f, maxLengthPt);
                    try
                    {
                        // The guide line's relative left edge and row place the new bar where the
                        // user left the line.
                        QuickScaleBarService.InsertCalibratedReferenceBar(app, newPic, barLengthPt, labelForBar, refNmForBar, guideRelX1, guideRelLineY, false, null);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("鏍囧畾宸蹭繚瀛橈紝浣嗘彃鍏ユ柊姣斾緥灏哄け璐ワ細" + ex.Message, ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }

            // Only a full run sets this flag; validation failures and cancellation leave it false,
            // so no success message follows.
            completed = true;
        }
        finally
        {
            SafeDisposeMatCont(matForCrop);
            TryDeleteTempFileIfExists(tmpExportPath);
        }

        if (completed)
            MessageBox.Show("Calibration completed. The image tags were updated with nm/px.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// At least 20% of the image height, and never less than one row, must survive cropping; 1000
    /// rows keep at least 200.
    /// </summary>
    private static int GetMinKeepRows(int imageHeight) => Math.Max(1, (int)(imageHeight * 0.2));

    /// <summary>
    /// Keeps only one window registered by dismissing the previous one before storing the new one.
    /// </summary>
    private static void RegisterLineLengthConfirmForm(SemSlideLineLengthConfirmWindow form)
    {
        DismissLineLengthConfirmForm();
        _lineLengthConfirmForm = form;
    }

    /// <summary>
    /// The field is cleared before the window is closed, so that window's Closed handler no longer
    /// finds itself in the field and leaves it alone. Topmost is turned off and the window hidden
    /// before closing; errors are ignored.
    /// </summary>
    private static void DismissLineLengthConfirmForm()
    {
        var form = _lineLengthConfirmForm;
        _lineLengthConfirmForm = null;
        if (form == null)
            return;
        try
        {
            form.Topmost = false;
            form.Hide();
            form.Close();
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Produces a new Mat to write, either a bottom crop or a full clone, so the caller disposes it
    /// and the input stays intact. The crop dialog is skipped when there is neither a suggested nor
    /// a remembered crop. With silentAutoCrop, the remembered or suggested rows are applied without
    /// asking and the fraction is stored.
    /// </summary>
    private static bool TryConfirmAndCreateCroppedMat(
        ForeignPowerPointApp? app,
        Mat? mat,
        out Mat? croppedToWrite,
        out bool userCancelledCalibration,
        bool silentAutoCrop = false)
    {
        croppedToWrite = null;
        userCancelledCalibration = false;
        if (mat == null || mat.Empty())
            return false;

        // Any line-length window still registered is closed before the crop dialog opens.
        DismissLineLengthConfirmForm();
        var minKeepRows = GetMinKeepRows(mat.Height);
        var maxCropRows = Math.Max(0, mat.Height - minKeepRows);
        // The maximum crop is the height minus the rows that must stay: with 1000 rows, up to 800
        // rows can be cropped.
        var suggestedRows = SemScaleBarOpenCvOcrService.EstimateRowsToCropFromBottom(mat, minKeepRows, out var footerRowStart, out var footerRowEnd);
        var rememberedRows = SemCalibrationCropStore.TryGetDefaultCropRowsForHeight(mat.Height, maxCropRows);
        // When no footer was estimated and nothing is remembered for this height, the full image
        // is returned without asking.
        if (suggestedRows <= 0 && !rememberedRows.HasValue)
        {
            croppedToWrite = mat.Clone();
            return true;
        }

        // A remembered crop takes precedence over the estimate; for example, remembered 90 rows
        // and suggested 120 start the dialog at 90.
        var initialRows = rememberedRows.GetValueOrDefault(suggestedRows);
        if (silentAutoCrop)
        {
            if (initialRows > 0)
            {
                croppedToWrite = CreateSemCroppedMatForWrite(mat, initialRows);
                if (mat.Height > 0)
                    SemCalibrationCropStore.SaveLastFraction((double)initialRows / mat.Height, true);
            }
            else
            {
                croppedToWrite = mat.Clone();
            }

            return croppedToWrite != null && !croppedToWrite.Empty();
        }

        // The dialog gets the suggestion, the footer row range and the starting value, and is
        // owned by the PowerPoint main window when its handle is available.
        var cropWindow = new SemBottomCropConfirmWindow(mat, suggestedRows, footerRowStart, footerRowEnd, initialRows, minKeepRows);
        IWin32Window? owner = null;
        if (app != null && WpfWindowHelper.TryGetPowerPointMainWindowHandle(app, out var hwnd) && hwnd != IntPtr.Zero)
            owner = new Win32WindowFromHandle(hwnd);
        var result = WpfWindowHelper.ShowDialog(cropWindow, owner);
        if (!result.GetValueOrDefault())
        {
            // The dialog result is nullable; only an explicit false counts as a user cancel, while
            // a null result returns false without that flag.
            userCancelledCalibration = result == false;
            return false;
        }

        // A crop is applied only when the user enabled it with a positive row count. The fraction
        // is saved with the user's remember choice, so 80 of 1000 rows stores 0.08.
        if (cropWindow.ApplyCrop && cropWindow.CropRowsFromBottom > 0)
        {
            croppedToWrite = CreateSemCroppedMatForWrite(mat, cropWindow.CropRowsFromBottom);
            if (mat.Height > 0)
                SemCalibrationCropStore.SaveLastFraction((double)cropWindow.CropRowsFromBottom / mat.Height, cropWindow.RememberFractionForNextImages);
        }
        else
        {
            croppedToWrite = mat.Clone();
        }

        return croppedToWrite != null && !croppedToWrite.Empty();
    }

    /// <summary>
    /// Keeps the top rows and drops cropRowsFromBottom rows at the bottom. Negative counts become
    /// 0, and a crop that would leave fewer rows than the minimum is ignored and a full clone
    /// returned. Example with 1000 rows: 100 keeps 900 rows, while 850 would keep 150 &lt; 200 and
    /// so returns all rows. The region view is disposed and its clone returned.
    /// </summary>
    private static Mat? CreateSemCroppedMatForWrite(Mat? mat, int cropRowsFromBottom)
    {
        if (mat == null || mat.Empty())
            return null;
        var height = mat.Height;
        var width = mat.Width;
        var minKeepRows = GetMinKeepRows(height);
        var cropRows = Math.Max(0, cropRowsFromBottom);
        var keepRows = height - cropRows;
        if (keepRows < minKeepRows)
            keepRows = height;
        if (keepRows >= height)
            return mat.Clone();
        using var roi = new Mat(mat, new Rect(0, 0, width, keepRows));
        return roi.Clone();
    }

    /// <summary>
    /// Manual route of CalibratePicture: it asks for a physical length, reads the line and picture
    /// from the current selection (replacing targetPic through ref), converts the line's length to
    /// exported pixels and offers the crop. The Mat returned in cropped belongs to the caller.
    /// Example: an 80 pt line on a 320 pt wide picture exported at 1280 px is 320 px, so 500 nm
    /// gives 1.5625 nm/px.
    /// </summary>
    private static bool TryManualCalibration(
        ForeignPowerPointApp app,
        ref Microsoft.Office.Interop.PowerPoint.Shape? targetPic,
        out double? nmpp,
        out Mat? cropped,
        out string calSource,
        out double refNmOut,
        out string labelTextOut)
    {
        calSource = "manual";
        nmpp = null;
        cropped = null;
        refNmOut = 0;
        labelTextOut = string.Empty;
        var dialog = new SemManualLineCalibrationWindow(null, null, null);
        if (!WpfWindowHelper.ShowDialog(dialog, null).GetValueOrDefault())
            return false;

        var physicalText = dialog.UserPhysicalText;
        if (!SemPhysicalLengthParser.TryParsePhysicalNanometers(physicalText, out var refNm))
        {
            MessageBox.Show("Unable to parse the physical length.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        refNmOut = refNm;
        labelTextOut = (physicalText ?? string.Empty).Trim();
        // The selection at this moment decides the picture, which may differ from the one the
        // automatic path exported.
        if (!TryResolveGuideLineAndTargetPicture(app.ActiveWindow.Selection, out var guideLine, out targetPic))
        {
            MessageBox.Show("No line shape was found in the selection. Please draw a line along the scale bar and select it together with the image.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        var vector = new LineVector(guideLine!.Width, guideLine.Height);
        var slideLen = Math.Sqrt((double)vector.W * vector.W + (double)vector.H * vector.H);
        if (slideLen < 0.1)
        {
            MessageBox.Show("The selected line is too short.", ProductBrand.Caption("Calibration"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        var tmpPng = Path.Combine(Path.GetTempPath(), "evneria-manu-" + Guid.NewGuid().ToString("N") + ".png");
        // The slide is taken from the picture's parent; if that fails it stays null and the export
        // runs without the layout boost.
        Microsoft.Office.Interop.PowerPoint.Slide? slide = null;
        try
        {
            slide = (Microsoft.Office.Interop.PowerPoint.Slide)targetPic!.Parent;
        }
        catch
        {
            /* ignore */
        }

        if (!TryExportPictureForCalibration(app, slide, targetPic, tmpPng, out _))
            return false;

        var exported = Cv2.ImRead(tmpPng, ImreadModes.Color);
        if (exported.Empty())
        {
            exported.Dispose();
            return false;
        }

        // Same points-to-pixels conversion as TryGetLineVectorLengthInSourcePixels: slide length
        // times export width over picture width.
        var linePx = slideLen * ((double)exported.Width / targetPic!.Width);
        if (linePx < 0.1)
        {
            exported.Dispose();
            return false;
        }

        nmpp = refNm / linePx;
        // The crop dialog works on the exported image; exported is disposed on every exit, since
        // the crop is a separate Mat.
        if (!TryConfirmAndCreateCroppedMat(app, exported, out cropped, out var userCancelled, false))
        {
            exported.Dispose();
            if (userCancelled)
                MessageBox.Show("Calibration was cancelled and the image was left unchanged.", ProductBrand.Caption("标定"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        exported.Dispose();
        try
        {
            if (File.Exists(tmpPng))
                File.Delete(tmpPng);
        }
        catch
        {
            /* ignore */
        }

        return true;
    }

    /// <summary>
    /// Replaces a picture with a new embedded one from pngPath, keeping the left edge and width and
    /// recomputing the height from the pixel size. Example: a 400 × 300 pt picture and a 1000 × 600
    /// px image give a height of 240 pt and a top 30 pt lower. References, calibration tags and
    /// vault tags move to the new shape and the old one is deleted. A failure in these steps
    /// deletes the new shape and rethrows, leaving the old one.
    /// </summary>
    private static Microsoft.Office.Interop.PowerPoint.Shape? ReplacePictureKeepLayout(
        Microsoft.Office.Interop.PowerPoint.Slide? slide,
        Microsoft.Office.Interop.PowerPoint.Shape? oldPic,
        string pngPath,
        int srcW,
        int srcH,
        double nmPerPixel,
        string source)
    {
        /* 保留原图左边与宽度；高度按源长宽比更新（重新标定时固定高度会导致横向条带状图被拉扁）。 */
        if (slide == null || oldPic == null)
            return null;
        // Values are read before anything changes, since the old shape is deleted later.
        var oldId = oldPic.Id;
        var left = oldPic.Left;
        var top = oldPic.Top;
        var w = oldPic.Width;
        var oldH = oldPic.Height;
        var newH = (float)(w * (srcH / (double)srcW));
        // 高度变化时保持垂直中心不偏移。
        var newTop = top + (oldH - newH) / 2f;

        // LinkToFile = msoFalse, SaveWithDocument = msoTrue
        var newPic = (Microsoft.Office.Interop.PowerPoint.Shape)((dynamic)slide).Shapes.AddPicture(
            pngPath,
            0,
            -1,
            left,
            newTop,
            w,
            newH);

        try
        {
            // Tag references to the old shape id are rebound to the new id before the old shape
            // disappears.
            SemShapeTagRebindHelper.RebindEvneriaPictureIdReferences(slide, oldId, newPic.Id);
            SemImageIntrinsicsTags.SetCalibrationTags(newPic, nmPerPixel, srcW, srcH, source);
            // 换图时把资源标签携带到新形状上。
            PictureVaultTags.MigrateVaultTags(oldPic, newPic);
            // The vault store rebind is best-effort and its failures are swallowed, while failures
            // in the tag steps go through the outer catch and are rethrown.
            var assetIdMigrated = PictureVaultTags.TryGetAssetId(newPic);
            try
            {
                var migratePres = ((_Slide)slide).Parent as Presentation;
                if (migratePres != null)
                {
                    PictureVaultStore.RebindShapeAfterReplace(migratePres, slide, oldId, newPic.Id, assetIdMigrated);
                }
            }
            catch { /* ignore */ }
            // The old picture is deleted only after all tag moves succeeded.
            oldPic.Delete();
            return newPic;
        }
        catch
        {
            try
            {
                newPic.Delete();
            }
            catch
            {
                /* ignore */
            }

            throw;
        }
    }

    /// <summary>
    /// Runs local detection and OCR on an exported PNG and returns raw values: integer span ends,
    /// the middle row, the length, raw OCR text, detect mode and image size. It returns true
    /// whenever a bar over 2 px is found, with nmGuess 0 when no length parses. It returns false
    /// for a missing file, an unreadable image or no bar; in the no-bar case the detect mode is
    /// still reported.
    /// </summary>
    internal static bool TryProbeLocalOpenCvScaleBar(
        string exportPath,
        out int barX0,
        out int barX1,
        out int barY,
        out double linePx,
        out double nmGuess,
        out string ocrRaw,
        out string detectMode,
        out int srcW,
        out int srcH)
    {
        barX0 = barX1 = barY = 0;
        linePx = 0;
        nmGuess = 0;
        ocrRaw = string.Empty;
        detectMode = string.Empty;
        srcW = srcH = 0;
        if (string.IsNullOrEmpty(exportPath) || !File.Exists(exportPath))
            return false;
        using var mat = Cv2.ImRead(exportPath, ImreadModes.Color);
        if (mat == null || mat.Empty())
            return false;
        srcW = mat.Width;
        srcH = mat.Height;
        // The service's trace is cleared before detection here, while CalibratePicture clears it
        // after detection.
        SemScaleBarOpenCvOcrService.ClearScaleBarDebugTrace();
        if (!SemScaleBarOpenCvOcrService.TryDetectLongestHorizontalScaleBar(mat, out linePx, out var p0, out var p1)
            || linePx <= 2)
        {
            detectMode = SemScaleBarOpenCvOcrService.LastScaleBarDetectMode ?? string.Empty;
            return false;
        }

        barX0 = (int)Math.Round(Math.Min(p0.X, p1.X));
        barX1 = (int)Math.Round(Math.Max(p0.X, p1.X));
        barY = (int)Math.Round((p0.Y + p1.Y) * 0.5);
        detectMode = SemScaleBarOpenCvOcrService.LastScaleBarDetectMode ?? string.Empty;
        var pathDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        var fx = (float)barX0;
        var fx1 = (float)barX1;
        var ocrA = SemScaleBarOpenCvOcrService.TryOcrSemBottomBarBest(mat, pathDir, out _, -1f, -1f);
        var ocrB = SemScaleBarOpenCvOcrService.TryOcrSemBottomBarBest(mat, pathDir, out _, fx, fx1);
        var leftStrip = SemScaleBarOpenCvOcrService.TryOcrLeftBottomScaleStrip(mat, pathDir, out _);
        // OCR text is combined as in the other paths: unbounded text is preferred over bar-bounded
        // text, with left-strip text in front.
        ocrRaw = !string.IsNullOrWhiteSpace(ocrA) ? ocrA : ocrB ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(leftStrip))
            ocrRaw = (leftStrip.Trim() + " " + ocrRaw).Trim();
        if (SemOcrScaleTextExtractor.TryExtractBestScaleNanometers(ocrRaw, out nmGuess, out _, out _, fx, fx1, mat.Width)
            && nmGuess > 0)
        {
            return true;
        }

        nmGuess = 0;
        return true;
    }

    /// <summary>
    /// Exports one shape as PNG to tmpExportPath with screen updating switched off, optionally
    /// enlarging a small picture first. The finally block restores the picture layout and the
    /// earlier ScreenUpdating value on every outcome, including exceptions, which turn into false.
    /// </summary>
    internal static bool TryExportPictureForCalibration(
        ForeignPowerPointApp? app,
        Microsoft.Office.Interop.PowerPoint.Slide? slide,
        Microsoft.Office.Interop.PowerPoint.Shape? targetPic,
        string tmpExportPath,
        out string boostDiagnostic,
        bool allowLayoutBoost = true)
    {
        boostDiagnostic = string.Empty;
        if (targetPic == null || string.IsNullOrWhiteSpace(tmpExportPath))
            return false;

        PictureLayoutSnapshot? boostSnapshot = null;
        // If the current value cannot be read, true is assumed and restored afterwards.
        var prevScreenUpdating = true;
        try
        {
            if (app != null)
            {
                try
                {
                    dynamic dApp = app;
                    prevScreenUpdating = (bool)dApp.ScreenUpdating;
                    dApp.ScreenUpdating = false;
                }
                catch
                {
                }
            }

            // The boost note records the original size in points; the pixel size is appended after
            // export.
            if (allowLayoutBoost && TryBeginSilentExportBoost(slide, targetPic, out boostSnapshot))
                boostDiagnostic = FormatExportBoostLayoutNote(boostSnapshot);

            ((dynamic)targetPic).Export(tmpExportPath, PpShapeFormat.ppShapeFormatPNG);
            // A missing file after the export call counts as failure even without an exception.
            if (!File.Exists(tmpExportPath))
                return false;

            if (boostSnapshot != null)
                boostDiagnostic = AppendExportBoostPixelNote(boostDiagnostic, tmpExportPath);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (boostSnapshot != null)
                RestorePictureLayout(targetPic, boostSnapshot);
            if (app != null)
            {
                try
                {
                    ((dynamic)app).ScreenUpdating = prevScreenUpdating;
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// 微缩掩模导出会严重损伤示值条 OCR；若当前小于全幅则临时**瞬间**扩到约 92% 幻灯片宽高再 Export。
    /// </summary>
    private static bool TryBeginSilentExportBoost(
        Microsoft.Office.Interop.PowerPoint.Slide? slide,
        Microsoft.Office.Interop.PowerPoint.Shape? targetPic,
        out PictureLayoutSnapshot? snapshot)
    {
        // A snapshot is returned only when the layout was changed, so the caller restores exactly
        // when needed; every early exit sets it to null.
        snapshot = CapturePictureLayout(targetPic);
        if (snapshot == null || slide == null || snapshot.Width < 1f || snapshot.Height < 1f)
        {
            snapshot = null;
            return false;
        }

        if (!TryGetSlideSizePoints(slide, out var sw, out var sh))
        {
            snapshot = null;
            return false;
        }

        // Coverage ratios against the slide; when both are at least 0.82, nothing changes.
        var rw = snapshot.Width / sw;
        var rh = snapshot.Height / sh;
        if (rw >= ExportBoostMinSlideCoverage && rh >= ExportBoostMinSlideCoverage)
        {
            snapshot = null;
            return false;
        }

        var safeW = Math.Min(sw * ExportBoostSlideFillFraction, sw * ExportBoostSlideFillFraction);
        var safeH = Math.Min(sh * ExportBoostSlideFillFraction, sh * ExportBoostSlideFillFraction);
        // The scale keeps the aspect ratio by taking the smaller of the two axis factors, and it
        // must exceed 1.02 to be applied. Example: a 200 × 150 pt picture on a 960 × 540 pt slide
        // gets min(4.416, 3.312) = 3.312, so it becomes 662.4 × 496.8 pt.
        var scale = Math.Min(safeW / snapshot.Width, safeH / snapshot.Height);
        if (scale <= 1.02f)
        {
            snapshot = null;
            return false;
        }

        var newW = snapshot.Width * scale;
        var newH = snapshot.Height * scale;
        // The enlarged picture is centred on the slide; in the example the position becomes left
        // 148.8, top 21.6.
        var newLeft = (sw - newW) * 0.5f;
        var newTop = (sh - newH) * 0.5f;
        try
        {
            targetPic!.Left = newLeft;
            targetPic.Top = newTop;
            targetPic.Width = newW;
            targetPic.Height = newH;
            return true;
        }
        catch
        {
            snapshot = null;
            return false;
        }
    }

    /// <summary>
    /// Reads the four layout values, or returns null when the shape is null or a property read
    /// fails.
    /// </summary>
    private static PictureLayoutSnapshot? CapturePictureLayout(Microsoft.Office.Interop.PowerPoint.Shape? pic)
    {
        if (pic == null)
            return null;
        try
        {
            return new PictureLayoutSnapshot
            {
                Left = pic.Left,
                Top = pic.Top,
                Width = pic.Width,
                Height = pic.Height,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the saved values back in the order left, top, width, height; errors are swallowed so
    /// the export result stands.
    /// </summary>
    private static void RestorePictureLayout(Microsoft.Office.Interop.PowerPoint.Shape? pic, PictureLayoutSnapshot? snapshot)
    {
        if (pic == null || snapshot == null)
            return;
        try
        {
            pic.Left = snapshot.Left;
            pic.Top = snapshot.Top;
            pic.Width = snapshot.Width;
            pic.Height = snapshot.Height;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Slide size in points comes from the parent presentation's page setup; sizes of 1 pt or less
    /// count as unusable.
    /// </summary>
    private static bool TryGetSlideSizePoints(Microsoft.Office.Interop.PowerPoint.Slide? slide, out float slideW, out float slideH)
    {
        slideW = slideH = 0;
        if (slide == null)
            return false;
        try
        {
            var pres = (Presentation)slide.Parent;
            slideW = pres.PageSetup.SlideWidth;
            slideH = pres.PageSetup.SlideHeight;
            return slideW > 1f && slideH > 1f;
        }
        catch
        {
            return false;
        }
    }

    private static string FormatExportBoostLayoutNote(PictureLayoutSnapshot? snapshot)
    {
        if (snapshot == null)
            return string.Empty;
        return "export boost (silent): layout "
               + snapshot.Width.ToString("F0", CultureInfo.InvariantCulture)
               + "×"
               + snapshot.Height.ToString("F0", CultureInfo.InvariantCulture)
               + " pt → near full slide";
    }

    /// <summary>
    /// Appends the actual pixel size of the export; an unreadable file returns the prefix
    /// unchanged.
    /// </summary>
    private static string AppendExportBoostPixelNote(string prefix, string exportPath)
    {
        try
        {
            using var m = Cv2.ImRead(exportPath, ImreadModes.Unchanged);
            if (m.Empty())
                return prefix;
            return prefix + " → export "
                   + m.Width.ToString(CultureInfo.InvariantCulture) + "×" + m.Height.ToString(CultureInfo.InvariantCulture) + " px";
        }
        catch
        {
            return prefix;
        }
    }

    /// <summary>去掉含 detail 的长行并截断过长的跟踪，缩小确认窗体量。</summary>
    private static string CompactScaleBarTraceForUi(string trace)
    {
        if (string.IsNullOrWhiteSpace(trace))
            return string.Empty;
        var lines = trace.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        var kept = new List<string>();
        foreach (var raw in lines)
        {
            var ln = raw.TrimEnd();
            if (ln.Length == 0)
                continue;
            // Lines containing " detail:" are dropped, as are lines left empty after trimming the
            // end.
            if (ln.IndexOf(" detail:", StringComparison.Ordinal) >= 0)
                continue;
            kept.Add(ln);
        }

        // Up to 28 lines are kept whole. Longer traces keep the first 12 and the last 16 with a
        // note in between; for example, 40 lines become 12 lines, a note about 12 omitted lines,
        // and 16 lines.
        if (kept.Count <= 28)
            return string.Join(Environment.NewLine, kept);
        var head = kept.GetRange(0, 12);
        var tail = kept.GetRange(kept.Count - 16, 16);
        head.Add("  ... (" + (kept.Count - 28).ToString(CultureInfo.InvariantCulture) + " lines omitted) ...");
        head.AddRange(tail);

        return string.Join(Environment.NewLine, head);
    }

    /// <summary>
    /// Width and height of a line shape's bounding box, used as the segment whose diagonal is the
    /// line's length.
    /// </summary>
    private readonly struct LineVector
    {
        public readonly float W;
        public readonly float H;

        public LineVector(float w, float h)
        {
            W = w;
            H = h;
        }
    }

    /// <summary>
    /// True for embedded and linked pictures; other types, including -1 from a failed read, give
    /// false.
    /// </summary>
    private static bool IsPicture(Microsoft.Office.Interop.PowerPoint.Shape? s)
    {
        var t = GetShapeTypeInt(s);
        return t is MsoPicture or MsoLinkedPicture;
    }

    /// <summary>
    /// Type is read through late binding; null or a failed read gives -1, which matches none of the
    /// constants.
    /// </summary>
    private static int GetShapeTypeInt(Microsoft.Office.Interop.PowerPoint.Shape? s)
    {
        if (s == null) return -1;
        try { return (int)((dynamic)s).Type; } catch { return -1; }
    }

    /// <summary>
    /// Replaces a tag: at most one existing tag with the same name (case-insensitive) is deleted,
    /// scanning from the end, and the new value is added. Failures are ignored, so a failed add
    /// leaves the shape without the tag.
    /// </summary>
    private static void SetShapeTag(Microsoft.Office.Interop.PowerPoint.Shape? shape, string name, string value)
    {
        if (shape?.Tags == null || string.IsNullOrEmpty(name))
            return;
        for (var i = shape.Tags.Count; i >= 1; i--)
        {
            try
            {
                if (!string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                shape.Tags.Delete(shape.Tags.Name(i));
                break;
            }
            catch
            {
                /* ignore */
            }
        }

        try
        {
            shape.Tags.Add(name, value);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Draws a guide line between two image-pixel points mapped onto the picture's rectangle,
    /// styles it at 2.5 pt with square caps in the route's colour, tags it and brings it to the
    /// front. A failure while adding the line returns null.
    /// </summary>
    private static Microsoft.Office.Interop.PowerPoint.Shape? InsertCalibrationGuideLine(
        Microsoft.Office.Interop.PowerPoint.Slide? slide,
        Microsoft.Office.Interop.PowerPoint.Shape? targetPic,
        int imgW,
        int imgH,
        OpenCvSharp.Point2f p0,
        OpenCvSharp.Point2f p1,
        string calSource = "auto")
    {
        if (slide == null || targetPic == null || imgW < 1 || imgH < 1)
            return null;

        try
        {
            // Pixel-to-point mapping: left + x / imgW × width. Example: for a picture at left 100,
            // 400 pt wide and exported at 2000 px, x = 500 maps to 200 pt.
            var lx1 = (float)(targetPic.Left + p0.X / imgW * targetPic.Width);
            var ly1 = (float)(targetPic.Top + p0.Y / imgH * targetPic.Height);
            var lx2 = (float)(targetPic.Left + p1.X / imgW * targetPic.Width);
            var ly2 = (float)(targetPic.Top + p1.Y / imgH * targetPic.Height);
            var line = slide.Shapes.AddLine(lx1, ly1, lx2, ly2);
            try
            {
                // Styling failures are swallowed, so the line is still tagged and returned with
                // default formatting.
                var ole = System.Drawing.ColorTranslator.ToOle(GuideLineColorForCalSource(calSource));
                line.Line.ForeColor.RGB = ole;
                line.Line.Weight = 2.5f;
                try
                {
                    dynamic dLine = line.Line;
                    dLine.EndCapStyle = 1; // msoLineCapSquare
                }
                catch
                {
                    /* ignore */
                }
            }
            catch
            {
                /* ignore */
            }

            SetShapeTag(line, TagEvneriaCalGuideLine, "1");
            try
            {
                dynamic df = line;
                df.ZOrder(0); // msoBringToFront
            }
            catch
            {
                /* ignore */
            }

            return line;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Cloud routes draw orange (255, 140, 0); every other source, including null, draws blue (30,
    /// 144, 255).
    /// </summary>
    private static System.Drawing.Color GuideLineColorForCalSource(string? calSource)
    {
        var route = ResolveRecognitionSource(calSource);
        if (string.Equals(route, "cloud", StringComparison.OrdinalIgnoreCase))
            return System.Drawing.Color.FromArgb(255, 140, 0);
        return System.Drawing.Color.FromArgb(30, 144, 255);
    }

    /// <summary>
    /// Returns the first line shape in slide order whose guide tag has value "1"; shapes that fail
    /// to read are skipped.
    /// </summary>
    private static bool TryFindCalibrationGuideLine(
        Microsoft.Office.Interop.PowerPoint.Slide? slide,
        out Microsoft.Office.Interop.PowerPoint.Shape? line)
    {
        line = null;
        if (slide?.Shapes == null)
            return false;
        for (var i = 1; i <= slide.Shapes.Count; i++)
        {
            try
            {
                var sh = slide.Shapes[i];
                if (GetShapeTypeInt(sh) != MsoLineType)
                    continue;
                for (var t = 1; t <= sh.Tags.Count; t++)
                {
                    if (!string.Equals(sh.Tags.Name(t), TagEvneriaCalGuideLine, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (string.Equals(sh.Tags.Value(t), "1", StringComparison.Ordinal))
                    {
                        line = sh;
                        return true;
                    }
                }
            }
            catch
            {
                /* ignore */
            }
        }

        return false;
    }

    /// <summary>
    /// Deletes every tagged guide line on the slide, iterating backwards so deletions do not shift
    /// indices not yet visited.
    /// </summary>
    private static void DeleteCalibrationGuideLineIfAny(
        Microsoft.Office.Interop.PowerPoint.Slide? slide)
    {
        if (slide?.Shapes == null)
            return;
        for (var i = slide.Shapes.Count; i >= 1; i--)
        {
            try
            {
                var sh = slide.Shapes[i];
                if (GetShapeTypeInt(sh) != MsoLineType)
                    continue;
                for (var t = 1; t <= sh.Tags.Count; t++)
                {
                    if (!string.Equals(sh.Tags.Name(t), TagEvneriaCalGuideLine, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!string.Equals(sh.Tags.Value(t), "1", StringComparison.Ordinal))
                        continue;
                    sh.Delete();
                    break;
                }
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Converts a line's bounding-box diagonal from slide points into exported-image pixels using
    /// srcW / picture width. Example: a 120 pt horizontal line on a 480 pt wide picture exported at
    /// 1920 px measures 480 px. Non-line shapes, srcW below 1 and lengths under 0.1 fail.
    /// </summary>
    private static bool TryGetLineVectorLengthInSourcePixels(
        Microsoft.Office.Interop.PowerPoint.Shape? line,
        Microsoft.Office.Interop.PowerPoint.Shape? targetPic,
        int srcW,
        out double linePx)
    {
        linePx = 0;
        if (line == null || targetPic == null)
            return false;
        if (GetShapeTypeInt(line) != MsoLineType)
            return false;
        if (srcW < 1)
            return false;

        try
        {
            var dxP = (double)line.Width;
            var dyP = (double)line.Height;
            var slideLen = Math.Sqrt(dxP * dxP + dyP * dyP);
            if (slideLen < 0.1)
                return false;
            linePx = slideLen * (srcW / (double)targetPic.Width);
        }
        catch
        {
            return false;
        }

        return linePx >= 0.1;
    }

    /// <summary>
    /// Places a guide line relative to the picture: relX1 is the line's left edge and relLineY its
    /// vertical middle, both as fractions of the picture size. Example: a picture at 100, 50 sized
    /// 400 × 300 and a flat line at left 300, top 305 give 0.5 and 0.85. A picture of 0.1 pt or
    /// less, or a failed read, yields false with zeros.
    /// </summary>
    private static bool TryGetGuideLinePlacementRelativeToPicture(
        Microsoft.Office.Interop.PowerPoint.Shape? line,
        Microsoft.Office.Interop.PowerPoint.Shape? targetPic,
        out float relX1,
        out float relLineY)
    {
        relX1 = 0;
        relLineY = 0;
        if (line == null || targetPic == null)
            return false;
        try
        {
            if (targetPic.Width <= 0.1f || targetPic.Height <= 0.1f)
                return false;
            relX1 = (float)((line.Left - targetPic.Left) / targetPic.Width);
            relLineY = (float)((line.Top + line.Height * 0.5f - targetPic.Top) / targetPic.Height);
            return true;
        }
        catch
        {
            relX1 = 0;
            relLineY = 0;
            return false;
        }
    }

}
