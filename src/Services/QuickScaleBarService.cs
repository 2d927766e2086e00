/*
 * Inserts SEM scale bars, each a horizontal line plus a text label, into PowerPoint slides, and
 * re-lays out calibrated bars from their label text. Insert puts a bar on the first selected
 * picture, using captured reference geometry when available and a bottom-right layout otherwise;
 * with no picture selected it puts the bar in the slide's bottom-right corner.
 * InsertCalibratedReferenceBar adds a bar to a given picture and tags both shapes with the
 * calibration marker and the reference length in nanometres. Line and label are tied to each other
 * and to their picture only through string tags. The edit paths first resolve a line/label pair,
 * repairing missing calibration tags from the label, then start an undo entry and pass the pair to
 * TryComputeCalibratedLengthFromSelectionBox.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Selection = Microsoft.Office.Interop.PowerPoint.Selection;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Font = Microsoft.Office.Interop.PowerPoint.Font;


namespace EVNERIA.Services
{
    /// <summary>
    /// SEM 比例尺：可见横线 + 文本框。
    /// </summary>
    internal static partial class QuickScaleBarService
    {
        /// <summary>比例尺数字下缘到横线上缘的间距（单位 PPT 磅）。</summary>
        private const float GapTextBottomToLineTopPt = 2f;

        /// <summary>
        /// 图上比例尺：水平至少内缩此边距。
        /// </summary>
        private const float PictureScaleBarInsetPt = 12f;
        /// <summary>
        /// Used by Insert as both the right and the bottom margin when no picture is selected; e.g.
        /// a 960pt-wide slide with a 100pt line puts the line's left end at 960 - 100 - 48 = 812.
        /// </summary>
        private const float SlideScaleBarCornerInsetPt = 48f;

        // —— Tag ——
        private const string TagQuickScale = "EVNERIA_QUICK_SCALE";
        /// <summary>
        /// Holds the picture's Id as an invariant-culture string; the pair lookups match on this
        /// exact text to find a part's companion.
        /// </summary>
        private const string TagPicId = "EVNERIA_PIC_ID";
        /// <summary>
        /// Holds KindLine or KindText, and TryClassifyScalePart checks it before falling back to
        /// the shape type.
        /// </summary>
        private const string TagKind = "EVNERIA_QSB_KIND";
        private const string TagVGapPt = "EVNERIA_QSB_VGAP_PT";
        private const string TagQsbRelV = "EVNERIA_QSB_REL_ANCHOR";
        private const string TagInsetPicMarginFrac = "EVNERIA_QSB_INSET_MARGIN_FRAC";
        private const string TagQsbBoxRl = "EVNERIA_QSB_BL";
        private const string TagQsbBoxRt = "EVNERIA_QSB_BT";
        private const string TagQsbBoxRw = "EVNERIA_QSB_BW";
        private const string TagQsbBoxRh = "EVNERIA_QSB_BH";
        private const string TagQsbLineRl = "EVNERIA_QSB_LL";
        private const string TagQsbLineRt = "EVNERIA_QSB_LT";
        private const string TagQsbLineRw = "EVNERIA_QSB_LW";
        private const string TagQsbLineRh = "EVNERIA_QSB_LH";
        /// <summary>SEM 计量标尺（文本+直线）；与旧比例尺/主题着色相区分。</summary>
        public const string TagQsbCalBar = "EVNERIA_QSB_CAL";
        /// <summary>参考物理长度（nm，G17 文本）。</summary>
        public const string TagQsbRefNm = "EVNERIA_QSB_REF_NM";

        private const string KindLine = "line";
        private const string KindText = "text";
        private const string KindGroup = "group";

        /// <summary>
        /// Stored as ints so TryClassifyScalePart can compare them directly with (int)Shape.Type
        /// when a shape has no kind tag.
        /// </summary>
        private const int MsoLineType = (int)MsoShapeType.msoLine;
        private const int MsoTextBoxType = (int)MsoShapeType.msoTextBox;
        private const int MsoGroupType = (int)MsoShapeType.msoGroup;

        /// <summary>
        /// Flattens a label to one line and turns LaTeX-style micro notation into the μ character;
        /// null or empty gives an empty string. For example "10 $\mu m$" becomes "10 μm" and
        /// "5$\mu$m" becomes "5μm".
        /// </summary>
        private static string NormalizeScaleLabelText(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // CRLF is replaced first so that it becomes one newline, and so one space, rather than
            // two.
            var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            normalized = Regex.Replace(normalized, @"\n+", " ");
            // Other line and paragraph separator characters become spaces as well, and the next
            // step collapses every whitespace run into a single space.
            normalized = Regex.Replace(normalized, @"[\u000B\u000C\u0085\u2028\u2029]+", " ");
            normalized = Regex.Replace(normalized, @"\s+", " ");
            // The $-delimited forms are rewritten before the stray-dollar removal below; any bare
            // \mu left after that is handled by the last replacement.
            normalized = Regex.Replace(normalized, @"\$\s*\\mu\s*\$\s*m", "μm", RegexOptions.IgnoreCase);
            normalized = Regex.Replace(normalized, @"\$\s*\\mu\s*m\s*\$?", "μm", RegexOptions.IgnoreCase);
            normalized = normalized.Replace("$", string.Empty);
            normalized = Regex.Replace(normalized, @"\\mu", "μ", RegexOptions.IgnoreCase);
            return normalized.Trim();
        }

        private const string LabelFontName = "Arial";
        private const float LabelFontSizePt = 10f;
        private const char MuChar = 'μ';

        /// <summary>
        /// 在<b>活动</b>幻灯页插入「横线 + 文本框」：有选中图片时放在图上，否则放在幻灯片右下角。
        /// <paramref name="lengthCm"/> 横线物理长；<paramref name="lineWeightPt"/> 线粗(磅)。</summary>
        /// <param name="lineColorOleRgb">线色(OLE)。<paramref name="scaleLabelText"/> 比例尺文案(自适盒宽、居中)。</param>
        public static void Insert(Application app, double lengthCm, float lineWeightPt, int lineColorOleRgb, string scaleLabelText)
        {
            // A slide view is required because the shapes go onto the active window's slide.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开一张幻灯片。");
            }

            var slide = (Slide)app.ActiveWindow.View.Slide;
            // The requested length is converted from centimetres to points and floored at 2pt, so
            // a zero or negative length still gives a visible 2pt line.
            var lengthPt = (float)ImageArrangeService.CmToPoints(lengthCm);
            if (lengthPt < 2f) lengthPt = 2f;

            // A null anchor means nothing suitable is selected and the bar goes to the slide
            // corner.
            var pictureAnchor = TryGetFirstSelectedTargetPicture(app);
            var labelText = NormalizeScaleLabelText(scaleLabelText);
            var labelStyle = ResolveInsertTextStyle();
            // The line weight is floored at 0.25pt.
            var lw = Math.Max(0.25f, lineWeightPt);
            var gapVPicture = ResolveInsertTextLineGapPt(pictureAnchor);

            if (pictureAnchor != null)
            {
                // The label is measured with the resolved text style when there is one, otherwise
                // with the default measurement.
                var baseW = labelStyle.HasValue
                    ? MeasureScaleLabelWidth(labelText, labelStyle.Value)
                    : MeasureScaleLabelWidth(labelText);
                // When the replication service has geometry captured from a reference, the
                // captured positions and length are used as they are, and this call passes false
                // where the fallback below passes true.
                if (SemScaleReplicationService.TryGetQuickInsertGeometryFromCapture(
                        pictureAnchor,
                        lengthPt,
                        out var captureX1,
                        out var captureLineY,
                        out var captureLengthPt,
                        out var captureTextBottom,
                        out var captureTextLeft))
                {
                    InsertScaleBarShapes(slide, pictureAnchor, captureTextLeft, captureTextBottom,
                        captureX1, captureLineY, captureLengthPt,
                        lw,
                        lineColorOleRgb,
                        labelText,
                        baseW,
                        labelStyle,
                        gapVPicture,
                        false, true);
                    return;
                }
                // Fallback: the bottom-right layout for the picture, which can also return a
                // changed line length.
                var layoutF = ComputeBottomRightForPicture(pictureAnchor, lengthPt, lw, gapVPicture);
                var xLineF = layoutF.X1;
                var lengthF = layoutF.LengthPt;
                var trueLineYF = layoutF.LineY;
                var textBottomF = layoutF.TextBottom;
                // Centres the label over the line; e.g. a line at x 300 that is 100pt long with a
                // 40pt label gives a text left of 300 + (100 - 40) / 2 = 330.
                var textLeftF = xLineF + (lengthF - baseW) / 2f;
                InsertScaleBarShapes(slide, pictureAnchor, textLeftF, textBottomF, xLineF,
                    trueLineYF, lengthF,
                    lw,
                    lineColorOleRgb,
                    labelText,
                    baseW,
                    labelStyle,
                    gapVPicture,
                    true, true);
                return;
            }
            else
            {
                // The slide's parent is used late-bound to read the page size.
                dynamic docSlide = slide.Parent;
                var sw = (float)docSlide.PageSetup.SlideWidth;
                var sh = (float)docSlide.PageSetup.SlideHeight;
                var edge2 = SlideScaleBarCornerInsetPt;
                // Despite its name, xRight is the line's left end. It is clamped to the inset when
                // the line is too long; e.g. 960 - 900 - 48 = 12 becomes 48.
                var xRight = sw - lengthPt - edge2;
                if (xRight < edge2) xRight = edge2;
                var textWf = labelStyle.HasValue
                    ? MeasureScaleLabelWidth(labelText, labelStyle.Value)
                    : MeasureScaleLabelWidth(labelText);
                var textLeftSlideF = xRight + (lengthPt - textWf) / 2f;
                // The line's centre sits half a stroke above the bottom inset, so the stroke's
                // lower edge lands on sh - 48; e.g. sh 540 and lw 2 give lineY 491 and a text
                // bottom of 491 - 1 - gap.
                var lineYSlideF = sh - edge2 - lw / 2f;
                var textBottomSlideF = lineYSlideF - lw / 2f - gapVPicture;
                InsertScaleBarShapes(slide, null, textLeftSlideF, textBottomSlideF, xRight, lineYSlideF,
                    lengthPt,
                    lw,
                    lineColorOleRgb,
                    labelText,
                    textWf,
                    labelStyle,
                    gapVPicture,
                    true, true);
                return;
            }
        }

        /// <summary>
        /// 在图上插入标定参考比例尺（横线 + 文本），并写入 CAL 与参考 nm Tag。
        /// </summary>
        public static void InsertCalibratedReferenceBar(
            Application app,
            Shape picture,
            float lengthPt,
            string labelText,
            double refLengthNm,
            float guideRelX1 = 0f,
            float guideRelLineY = 0f,
            bool placeAtGuideRelative = false,
            Slide slideOrNull = null)
        {
            // A null picture returns quietly. The slide is taken from the explicit argument, then
            // the active view, then the picture itself, and only if all three fail does the method
            // throw.
            if (picture == null) return;
            var slide = slideOrNull;
            if (slide == null && app != null && app.ActiveWindow?.View?.Slide != null)
                slide = (Slide)app.ActiveWindow.View.Slide;
            if (slide == null)
                slide = ShapePictureHelper.TryGetSlideFromShape(picture);
            if (slide == null)
            {
                throw new InvalidOperationException("请先打开一张幻灯片。");
            }

            // Line colour and weight come from the stored format defaults, not from the caller.
            var defaults = SemScaleBarFormatStore.Load();
            var lineColor = defaults.LineColorOleRgb;
            var textStr = NormalizeScaleLabelText(labelText ?? string.Empty);
            // The label width is at least 40pt and is then clamped so the label fits the picture.
            var textW = Math.Max(40f, MeasureScaleLabelWidth(textStr));
            textW = ClampScaleLabelWidthToPictureBounds(picture, textW);
            var lineW = (float)Math.Max(0.25, defaults.LineWeightPt);
            var gapVPicture = ResolveInsertTextLineGapPt(picture);

            var labelStyle = ResolveInsertTextStyle();

            if (lengthPt < 2f) lengthPt = 2f;

            float x1;
            float lineY;
            float textBottom;
            // Guide placement is used only when it is requested, the relative x is non-negative
            // and the relative y is strictly between 0 and 1; otherwise the bottom-right layout
            // applies.
            if (placeAtGuideRelative && guideRelX1 >= 0f && guideRelLineY > 0f && guideRelLineY < 1f)
            {
                var L = lengthPt;
                var x1a = picture.Left + guideRelX1 * picture.Width;
                var baseY = picture.Top + guideRelLineY * picture.Height;
                var minL = picture.Left + 12f;
                var maxR = picture.Left + picture.Width - 12f;
                if (x1a < minL) x1a = minL;
                if (x1a + L > maxR) x1a = Math.Max(minL, maxR - L);
                x1 = x1a;
                lineY = baseY;
                // The label's bottom sits half a stroke plus the vertical gap above the line
                // centre.
                textBottom = lineY - lineW * 0.5f - gapVPicture;
            }
            else
            {
                var layout = ComputeBottomRightForPicture(picture, lengthPt, lineW, gapVPicture);
                // The layout may shorten the line to fit the picture, so its length replaces the
                // requested one.
                lengthPt = layout.LengthPt;
                x1 = layout.X1;
                lineY = layout.LineY;
                textBottom = layout.TextBottom;
            }

            var textLeft = x1 + (lengthPt - textW) / 2f;
            if (lengthPt < 2f) lengthPt = 2f;
            var res = InsertScaleBarShapes(slide, picture, textLeft, textBottom, x1, lineY, lengthPt, lineW, lineColor,
                textStr, textW, labelStyle, gapVPicture, true, false);
            var line = res.Item1;
            var box = res.Item2;

            // Calibration tags are written only when both shapes were created.
            if (line == null || box == null) return;
            // G17 with the invariant culture keeps the double's exact value and a dot decimal
            // separator, whatever the user's locale.
            var c = refLengthNm.ToString("G17", CultureInfo.InvariantCulture);
            SetTagSafe(line, TagQsbCalBar, "1");
            SetTagSafe(box, TagQsbCalBar, "1");
            SetTagSafe(line, TagQsbRefNm, c);
            SetTagSafe(box, TagQsbRefNm, c);
            // Relative anchors are stored after the tags, using the final shape positions.
            PersistQuickScaleRelativeAnchorsFromPictureLayout(picture, line, box);
        }

        /// <summary>
        /// 按选中的标定比例尺正文更新横线长度与几何（交互模式，出错时提示）。
        /// 与 <see cref="TrySilentApplyCalibratedScaleIfLabelDiffers"/> 共用计算路径。
        /// </summary>
        public static void ApplyCalibratedScaleTextToLineLength(Application app)
        {
            // Errors are reported interactively. Tag repair happens inside the resolve step,
            // before the undo entry is started.
            if (!TryResolveCalibratedBarPair(app, true,
                    out var slide, out var line, out var box)) return;
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // Runs with no skip-if-unchanged check and no abort on clamping; the result and out
            // values are ignored.
            TryComputeCalibratedLengthFromSelectionBox(
                box, slide, line, true, false, false, out _, out _);
        }

        /// <summary>
        /// 无弹窗地按正文重排选中的标定比例尺（<see cref="ApplyCalibratedScaleTextToLineLength"/> 同一路径）。
        /// </summary>
        internal static bool TrySilentApplyCalibratedScaleIfLabelDiffers(Application app)
        {
            try
            {
                if (!TryResolveCalibratedBarPair(app, interactiveErrors: false,
                        out var slide, out var line, out var box))
                    return false;
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
                // The silent path skips a label that still matches and refuses a bar that would be
                // clamped. Any exception becomes a false result.
                return TryComputeCalibratedLengthFromSelectionBox(
                    box, slide, line, interactiveErrors: false, skipIfRoughlyMatchesTag: true, abortIfWouldClamp: true,
                    out _, out _);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Works from a text shape Id on the active slide instead of the selection. Unlike the
        /// selection-based silent path it still applies a bar that would be clamped, and any
        /// exception becomes false.
        /// </summary>
        internal static bool TrySilentApplyCalibratedScaleForTextShapeId(Application app, int textShapeIdOnSlide)
        {
            try
            {
                if (app == null || app.ActiveWindow?.View?.Slide == null || textShapeIdOnSlide <= 0)
                    return false;

                var slide = (Slide)app.ActiveWindow.View.Slide;
                if (!TryGetCalibratedLineAndTextPairForBlur(slide, textShapeIdOnSlide, out var line, out var box))
                    return false;

                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
                return TryComputeCalibratedLengthFromSelectionBox(
                    box, slide, line, interactiveErrors: false, skipIfRoughlyMatchesTag: true, abortIfWouldClamp: false,
                    out _, out _);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 将主题着色的「图+比例尺」提升为与标定比例尺一致的形态：
        /// 补齐 Tag，并在图有 nm/px 内参时按正文重排几何。
        /// </summary>
        public static bool TryPromoteAppliedSemScaleBarPair(Slide slide, Shape picture)
        {
            // Only a pair tagged EVNERIA_SEM_DECOR whose PIC_ID equals this picture's Id is
            // promoted. Its label must parse to a positive nanometre length.
            if (slide == null || picture == null) return false;
            if (!TryFindSemDecorScalePairOnPicture(slide, picture.Id, out var line, out var box)) return false;

            string text;
            try { text = box.TextFrame.TextRange.Text ?? string.Empty; }
            catch { return false; }
            double nm;
            if (!SemPhysicalLengthParser.TryParsePhysicalNanometers(NormalizeScaleLabelText(text), out nm) || nm <= 0d)
                return false;
            // A picture without its own nm-per-pixel value may inherit one from the capture
            // reference before the check below.
            if (!SemImageIntrinsicsTags.TryGetNmPerPixel(picture, out var _))
                TryInheritCalibrationFromCaptureReference(slide, picture);

            // Tags are written even when the geometry step is skipped, so the method returns true
            // once the label has parsed.
            EnsureCalibratedTagsOnPair(line, box, picture, nm);
            if (SemImageIntrinsicsTags.TryGetNmPerPixel(picture, out var nmPerPx)
                && SemImageIntrinsicsTags.TryGetSourcePixelSize(picture, out var pxW, out var _)
                && pxW > 0 && picture.Width >= 0.1f)
            {
                // Geometry is rebuilt only when nm per pixel, a positive source pixel width and a
                // picture width of at least 0.1pt are all present.
                ApplyCalibratedBarGeometryAfterParse(
                    slide, picture, line, box, nm, text, nmPerPx, pxW, picture.Width);
            }
            return true;
        }

        /// <summary>
        /// 新生图无本机内参时沿用捕获参考图的 nm/像素与源图像素宽高。
        /// </summary>
        private static void TryInheritCalibrationFromCaptureReference(Slide slide, Shape target)
        {
            if (slide == null || target == null) return;
            // A reference ID of 0 means there is no reference. The picture never inherits from
            // itself. Shape Ids repeat across slides, so only the reference's slide is searched.
            if (!SemScaleReplicationService.TryGetCaptureReferencePictureId(out var refId, out var refSlideId) || refId == 0) return;
            if (slide.SlideID != refSlideId) return;
            if (refId == target.Id) return;
            var refPic = ShapePictureHelper.FindShapeById(slide, refId);
            double nm;
            int pxW, pxH;
            if (refPic == null
                || !SemImageIntrinsicsTags.TryGetNmPerPixel(refPic, out nm)
                || !SemImageIntrinsicsTags.TryGetSourcePixelSize(refPic, out pxW, out pxH))
                return;
            // Copies the reference's nm per pixel and source pixel size onto the target, marked
            // with the source label "apply-inherit".
            SemImageIntrinsicsTags.SetCalibrationTags(target, nm, pxW, pxH, "apply-inherit");
        }

        /// <summary>同一图上的 EVNERIA_SEM_DECOR 横线+文字对。</summary>
        private static bool TryFindSemDecorScalePairOnPicture(Slide slide, int picId,
            out Shape line, out Shape box)
        {
            // Walks the 1-based Shapes collection in order, and the first matching line and the
            // first matching text win.
            line = null; box = null;
            var picKey = picId.ToString(CultureInfo.InvariantCulture);
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                var sh = slide.Shapes[i];
                if (!string.Equals(GetTag(sh, "EVNERIA_SEM_DECOR"), "1", StringComparison.Ordinal)) continue;
                if (!string.Equals(GetTag(sh, TagPicId), picKey, StringComparison.Ordinal)) continue;
                if (TryClassifyScalePart(sh, out var isLine, out var isText))
                {
                    if (isLine && line == null) line = sh;
                    if (isText && box == null) box = sh;
                }
            }
            return line != null && box != null;
        }

        /// <summary>
        /// Overwrites every tag each time, so calling it again on an already tagged pair leaves the
        /// same values; both parts are bound to the picture through the bind service.
        /// </summary>
        private static void EnsureCalibratedTagsOnPair(Shape line, Shape box, Shape picture, double refNm)
        {
            var c = refNm.ToString("G17", CultureInfo.InvariantCulture);
            SetTagSafe(line, TagQuickScale, "1");
            SetTagSafe(box, TagQuickScale, "1");
            SetTagSafe(line, TagKind, KindLine);
            SetTagSafe(box, TagKind, KindText);
            SemPictureBindIdService.BindCompanion(line, picture);
            SemPictureBindIdService.BindCompanion(box, picture);
            SetTagSafe(line, TagQsbCalBar, "1");
            SetTagSafe(box, TagQsbCalBar, "1");
            SetTagSafe(line, TagQsbRefNm, c);
            SetTagSafe(box, TagQsbRefNm, c);
            SetTagSafe(line, "EVNERIA_SEM_DECOR", "1");
            SetTagSafe(box, "EVNERIA_SEM_DECOR", "1");
        }

        /// <summary>
        /// A kind tag takes precedence over the shape type. Groups and other types, or a type read
        /// that throws, give false with both flags cleared.
        /// </summary>
        private static bool TryClassifyScalePart(Shape s, out bool isLine, out bool isText)
        {
            isLine = false;
            isText = false;
            if (s == null) return false;
            var k = GetTag(s, TagKind);
            if (string.Equals(k, KindLine, StringComparison.Ordinal)) { isLine = true; return true; }
            if (string.Equals(k, KindText, StringComparison.Ordinal)) { isText = true; return true; }
            try
            {
                var t = (int)s.Type;
                if (t == MsoLineType) { isLine = true; return true; }
                if (t == MsoTextBoxType) { isText = true; return true; }
            }
            catch
            {
                // ignore
            }
            return false;
        }

        /// <summary>
        /// A shape qualifies if it carries the calibration marker, or if it is a SEM decor shape
        /// with a non-empty PIC_ID.
        /// </summary>
        private static bool IsSelectableCalibratedScalePart(Shape s)
        {
            if (s == null) return false;
            if (string.Equals(GetTag(s, TagQsbCalBar), "1", StringComparison.Ordinal)) return true;
            return string.Equals(GetTag(s, "EVNERIA_SEM_DECOR"), "1", StringComparison.Ordinal)
                   && !string.IsNullOrEmpty(GetTag(s, TagPicId));
        }

        /// <summary>
        /// 解析当前选区：选中的横线和/或比例尺文本盒，缺的一半按关联图的 PIC_ID 补找，
        /// 保证拿到成对的横线与文字。
        /// </summary>
        private static bool TryResolveCalibratedBarPair(
            Application app,
            bool interactiveErrors,
            out Slide slide,
            out Shape line,
            out Shape box)
        {
            slide = null;
            line = null;
            box = null;

            // Every failure goes through Fail with the interactiveErrors flag and leaves the out
            // values as set so far.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                return Fail(interactiveErrors, "请先打开幻灯片。");

            slide = (Slide)app.ActiveWindow.View.Slide;
            var sel = app.ActiveWindow.Selection;
            switch (sel.Type)
            {
                // With shapes selected, a later qualifying line or text overwrites an earlier one,
                // so selecting two lines keeps the last.
                case PpSelectionType.ppSelectionShapes:
                    for (var i = 1; i <= sel.ShapeRange.Count; i++)
                    {
                        var sh = sel.ShapeRange[i];
                        if (!IsSelectableCalibratedScalePart(sh)) continue;
                        if (!TryClassifyScalePart(sh, out var ln, out var tx)) continue;
                        if (ln) line = sh;
                        else if (tx) box = sh;
                    }

                    break;
                // While text is being edited, the host shape is accepted as the label if it passes
                // either check.
                case PpSelectionType.ppSelectionText:
                {
                    var host = TryGetEditingHostShapeFromTextSelection(sel);
                    if (!IsCalibratedKindTextShape(host) && !IsSelectableCalibratedScalePart(host))
                        return Fail(interactiveErrors, "请选中与标定图关联的比例尺文字或直线。");
                    box = host;
                    break;
                }
                default:
                    return Fail(interactiveErrors, "请选中与标定图关联的比例尺文字或直线。");
            }

            if (line == null && box == null)
                return Fail(interactiveErrors, "未选中标定标尺。请点选带「标定后」新比例尺的文本或线段。");

            // 只选了其中一个 → 用 PIC_ID 找伴生部件
            if (box == null || line == null)
            {
                // The PIC_ID comes from the line when one was selected, otherwise from the label,
                // and only the missing half is filled from shapes that share it.
                var id = GetTag(line ?? box, TagPicId);
                if (string.IsNullOrEmpty(id))
                    return Fail(interactiveErrors, "无法确定关联图。");
                for (var i = 1; i <= slide.Shapes.Count; i++)
                {
                    var sh = slide.Shapes[i];
                    if (!string.Equals(GetTag(sh, TagPicId), id, StringComparison.Ordinal)) continue;
                    if (!IsSelectableCalibratedScalePart(sh)) continue;
                    if (!TryClassifyScalePart(sh, out var ln, out var tx)) continue;
                    if (line == null && ln) line = sh;
                    if (box == null && tx) box = sh;
                }
            }

            if (line == null || box == null)
                return Fail(interactiveErrors, "未找到成对的线+文字。请多选或分别选中关联同一图的标定标尺。");

            // 缺少 CAL 标记时：按正文解析出的物理长度补齐标定 Tag。
            if (!string.Equals(GetTag(line, TagQsbCalBar), "1", StringComparison.Ordinal)
                || !string.Equals(GetTag(box, TagQsbCalBar), "1", StringComparison.Ordinal))
            {
                if (int.TryParse(GetTag(line, TagPicId), NumberStyles.Integer, CultureInfo.InvariantCulture, out var picIdNum))
                {
                    double nm = 0d;
                    try
                    {
                        SemPhysicalLengthParser.TryParsePhysicalNanometers(
                            NormalizeScaleLabelText(box.TextFrame.TextRange.Text ?? string.Empty),
                            out nm);
                    }
                    catch
                    {
                    }

                    if (nm > 0d)
                    {
                        var picShape = ShapePictureHelper.FindShapeById(slide, picIdNum);
                        if (picShape != null)
                            EnsureCalibratedTagsOnPair(line, box, picShape, nm);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gives the Id of the text shape being edited when it is a calibrated label. Any
        /// exception, including a missing host, gives false with Id 0.
        /// </summary>
        internal static bool TryGetEditingCalibratedTextShapeId(Application app, out int textShapeId)
        {
            textShapeId = 0;
            try
            {
                var sel = app?.ActiveWindow?.Selection;
                if (sel == null) return false;
                if (sel.Type != PpSelectionType.ppSelectionText) return false;
                var host = TryGetEditingHostShapeFromTextSelection(sel);
                if (!IsCalibratedKindTextShape(host) && !IsSelectableCalibratedScalePart(host)) return false;
                textShapeId = host.Id;
                return textShapeId > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only while text is being edited inside the shape with this Id; calibration tags are
        /// not checked here.
        /// </summary>
        internal static bool IsEditingCalibratedTextShape(Selection sel, int shapeId)
        {
            if (sel == null || shapeId <= 0) return false;
            try
            {
                if (sel.Type != PpSelectionType.ppSelectionText) return false;
                var host = TryGetEditingHostShapeFromTextSelection(sel);
                return host != null && host.Id == shapeId;
            }
            catch
            {
                return false;
            }
        }

    }
}
