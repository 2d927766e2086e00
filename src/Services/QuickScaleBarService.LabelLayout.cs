/*
 * Measures scale-bar label text and lays out a scale-bar line and its label box over a picture on
 * a PowerPoint slide. If the label box carries fractional anchors in its tags, layout scales those
 * fractions onto the picture's current slide bounds. Otherwise the line goes to the picture's
 * bottom-right through ComputeBottomRightForPicture, and the label is centred above it and kept
 * inside the picture. The preserve-length path writes fresh anchors back to the tags, so later
 * calls take the fractional path. AfterPictureRasterCropPreserveCalibratedBar is the entry point
 * after a picture change: it finds this picture's scale-bar shapes and moves or relays them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class QuickScaleBarService
    {
        /// <summary>
        /// Returns the widest line's padded width in points, never below 40. Null or empty text, or
        /// text made only of blank lines, returns 40.
        /// </summary>
        private static float MeasureScaleLabelWidth(string text, string fontName, float fontSizePt, bool bold, bool italic)
        {
            // CRLF and lone CR both become LF first, so "a\r\nb" splits into two lines, not three.
            var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            float max = 40f;
            foreach (var raw in lines)
            {
                // Trailing whitespace is dropped before normalizing, so padding spaces don't widen
                // the label. Lines that end up empty are skipped.
                var line = NormalizeScaleLabelText(raw.TrimEnd());
                if (line.Length == 0)
                    continue;
                var w = MeasureNormalizedSingleLineWidth(line, fontName, fontSizePt, bold, italic);
                if (w > max)
                    max = w;
            }

            return max;
        }

        /// <summary>
        /// Uses the default label font and size in regular style.
        /// </summary>
        private static float MeasureNormalizedSingleLineWidth(string normalizedSingleLine)
        {
            return MeasureNormalizedSingleLineWidth(normalizedSingleLine, LabelFontName, LabelFontSizePt, false, false);
        }

        /// <summary>
        /// Takes the larger of a GDI+ typographic measure and a TextRenderer pixel measure
        /// converted to points. It raises that to a per-character floor based on font size, adds
        /// padding, then applies a second floor based only on character count.
        /// </summary>
        private static float MeasureNormalizedSingleLineWidth(string normalizedSingleLine, string fontName, float fontSizePt, bool bold, bool italic)
        {
            var s = normalizedSingleLine ?? string.Empty;
            // A null or empty font name, or a non-positive size, falls back to the label defaults.
            // The fallback size also feeds the safety floor below.
            var family = string.IsNullOrEmpty(fontName) ? LabelFontName : fontName;
            var size = fontSizePt > 0 ? fontSizePt : LabelFontSizePt;
            var style = FontStyle.Regular;
            if (bold) style |= FontStyle.Bold;
            if (italic) style |= FontStyle.Italic;
            using (var font = new System.Drawing.Font(family, size, style, GraphicsUnit.Point))
            {
                float gdiTight;
                // The small bitmap only supplies a Graphics context. PageUnit Point makes
                // MeasureString report points directly.
                using (var bmp = new Bitmap(8, 8))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.PageUnit = GraphicsUnit.Point;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    var fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
                    // The typographic format drops GDI+'s default padding. MeasureTrailingSpaces
                    // keeps any spaces at the end in the width. The 4096 layout box is large
                    // enough that a normal label is not wrapped.
                    fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    gdiTight = (float)Math.Ceiling(g.MeasureString(s, font, new SizeF(4096f, 4096f), fmt).Width);
                }

                // TextRenderer reports GDI pixels with no padding. They are converted to points
                // below using the screen DPI.
                var textRendererSize = TextRenderer.MeasureText(s, font, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                const float inchPt = 72f;
                float dpx = 96f;
                // If the screen device context can't be opened, 96 DPI is kept.
                try
                {
                    using (var sg = Graphics.FromHwnd(IntPtr.Zero))
                        dpx = sg.DpiX;
                }
                catch
                {
                    /* 96 DPI fallback */
                }

                // For example, 120 px at 96 DPI gives 120 * 72 / 96 = 90 pt.
                float wFromPx = textRendererSize.Width * inchPt / dpx;
                float tight = Math.Max(gdiTight, wFromPx);

                const float overshootPerChar = 0.62f;
                // For a 5-character label at 10 pt, this floor is 5 * 10 * 0.62 = 31 pt, so very
                // narrow measurements are lifted to roughly 0.62 em per character.
                float safetyFloor = Math.Max(1, s.Length) * size * overshootPerChar;
                tight = Math.Max(tight, safetyFloor);

                const float extraSlackPt = 14f;
                // Continuing the example, 31 * 1.12 + 14 = 48.72 pt.
                float padded = tight * 1.12f + extraSlackPt;

                const float perCharFloorPt = 12f;
                // This floor ignores font size: 28 + 5 * 12 = 88 pt beats 48.72 here, so short
                // labels in small fonts are sized by character count.
                float perCharFloor = 28f + Math.Max(1, s.Length) * perCharFloorPt;
                padded = Math.Max(padded, perCharFloor);

                const float minLabelBlockWidthPt = 40f;
                if (padded < minLabelBlockWidthPt)
                    padded = minLabelBlockWidthPt;
                return padded;
            }
        }

        private static void ApplyPlainTextBoxForScaleLabel(Shape box, string text, float? maxWidthLimitPt = null)
        {
            // A null box is a no-op. Sizing is delegated to the helper, which receives the
            // optional width cap.
            if (box == null) return;
            ScaleLabelTextFormatHelper.TightenScaleLabelToTextWithMaxWidth(box, maxWidthLimitPt);
        }

        /// <summary>图片选区右下嵌入：保存线与标签相对幻灯片中「图片矩形」的比例，供换选区自适应。</summary>
        private static void PersistQuickScaleRelativeAnchorsFromPictureLayout(Shape pic, Shape line, Shape box)
        {
            // Records the current line and label geometry as fractions of the picture's slide
            // rectangle, so the layout can be replayed on a resized picture.
            if (pic == null || line == null || box == null) return;
            var pb = GetPictureSlideBounds(pic);
            // Extents are floored at 1e-6 so a collapsed picture doesn't cause division by zero.
            float iw = Math.Max(1e-6f, pb.Width);
            float ih = Math.Max(1e-6f, pb.Height);
            // For example, a picture at left 100 and width 400 with the line at left 300 gives a
            // fraction of 0.5.
            float lineRl = (line.Left - pb.Left) / iw;
            float lineRt = (line.Top - pb.Top) / ih;
            // The line width is floored at 2 pt before conversion, so the fraction never describes
            // a line shorter than that on this picture.
            float lineRw = Math.Max(2f, Math.Abs(line.Width)) / iw;
            // A horizontal line can report zero height. The height is floored at 0.01 pt and then
            // divided by the picture height below.
            float lineRh = Math.Max(0.01f, Math.Abs(line.Height));
            if (lineRh < 0.01f)
            {
                try { lineRh = Math.Max(0.01f, line.Line.Weight); }
                catch { lineRh = 0.25f; }
            }

            lineRh /= ih;
            float boxRl = (box.Left - pb.Left) / iw;
            float boxRt = (box.Top - pb.Top) / ih;
            // The label box extents are floored at 8 pt before being turned into fractions.
            float boxRw = Math.Max(8f, box.Width) / iw;
            float boxRh = Math.Max(8f, box.Height) / ih;
            PersistQuickScaleRelativeAnchorsFromCaptureTemplate(box, lineRl, lineRt, lineRw, lineRh, boxRl, boxRt, boxRw, boxRh);
        }

        /// <summary>
        /// 从已计算好的「矩形分数锚点」写入图片比例尺标签，读取见 <see cref="TryReadQuickScaleRelativeAnchor"/>。
        /// </summary>
        private static void PersistQuickScaleRelativeAnchorsFromCaptureTemplate(
            Shape box, double lineRl, double lineRt, double lineRw, double lineRh, double textRl, double textRt, double textRw, double textRh)
        {
            if (box == null) return;
            // Writes the "1" marker and eight invariant-culture numbers.
            // TryReadQuickScaleRelativeAnchor accepts them only if the marker matches and all
            // eight parse. The invariant culture keeps decimal points readable in locales that use
            // commas.
            SetTagSafe(box, TagQsbRelV, "1");
            SetTagSafe(box, TagQsbBoxRl, textRl.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(box, TagQsbBoxRt, textRt.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(box, TagQsbBoxRw, textRw.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(box, TagQsbBoxRh, textRh.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(box, TagQsbLineRl, lineRl.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(box, TagQsbLineRt, lineRt.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(box, TagQsbLineRw, lineRw.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(box, TagQsbLineRh, lineRh.ToString(CultureInfo.InvariantCulture));
        }

        private static bool TryReadQuickScaleRelativeAnchor(Shape box, out QuickScaleRelativeAnchor ra)
        {
            // On any false return, ra stays default. Note that the constructor below takes the box
            // fractions first and the line fractions second, the reverse of the persist parameter
            // order.
            ra = default(QuickScaleRelativeAnchor);
            if (box == null || !string.Equals(GetTag(box, TagQsbRelV), "1", StringComparison.Ordinal))
                return false;
            if (!TryParseRel(TagQsbBoxRl, out float boxRl) || !TryParseRel(TagQsbBoxRt, out float boxRt)
                || !TryParseRel(TagQsbBoxRw, out float boxRw) || !TryParseRel(TagQsbBoxRh, out float boxRh)
                || !TryParseRel(TagQsbLineRl, out float lineRl) || !TryParseRel(TagQsbLineRt, out float lineRt)
                || !TryParseRel(TagQsbLineRw, out float lineRw) || !TryParseRel(TagQsbLineRh, out float lineRh))
                return false;
            ra = new QuickScaleRelativeAnchor(boxRl, boxRt, boxRw, boxRh, lineRl, lineRt, lineRw, lineRh);
            return true;

            // A local function that captures box, so each tag lookup reads from the same shape.
            bool TryParseRel(string tag, out float value)
            {
                return float.TryParse(GetTag(box, tag), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }
        }

        /// <summary>
        /// Maps the stored fractions back to absolute points on the picture's current bounds and
        /// refits the label. The label is then centred above the line, using the stored gap, and
        /// kept inside the picture.
        /// </summary>
        private static void ApplyQuickScaleRelativeLayout(Shape pic, Shape line, Shape box, QuickScaleRelativeAnchor ra)
        {
            string keepText;
            // The text is read before the frame is reformatted. If it can't be read, it is treated
            // as empty.
            try { keepText = box.TextFrame.TextRange.Text ?? string.Empty; }
            catch { keepText = string.Empty; }

            var pb = GetPictureSlideBounds(pic);
            float iw = pb.Width;
            float ih = pb.Height;
            // A degenerate picture leaves both shapes untouched.
            if (iw < 1e-4f || ih < 1e-4f) return;

            // For example, LineRl 0.5 with pb.Left 100 and iw 600 puts the line at 100 + 300 = 400
            // pt.
            float absLineLeft = (float)(pb.Left + ra.LineRl * iw);
            float absLineTop = (float)(pb.Top + ra.LineRt * ih);
            float absLineW = Math.Max(2f, (float)(ra.LineRw * iw));
            float absLineH = Math.Max(0.01f, (float)(ra.LineRh * ih));
            try
            {
                line.Left = absLineLeft;
                line.Top = absLineTop;
                line.Width = absLineW;
                line.Height = absLineH;
            }
            catch { /* ignore */ }

            string normSample = NormalizeScaleLabelText(keepText);
            // The label width is measured from the normalized text, clamped to the picture, and
            // passed to the helper as the box's maximum width.
            float wBlock = ClampScaleLabelWidthToPictureBounds(pic, Math.Max(8f, MeasureScaleLabelWidth(normSample)));
            ScaleLabelTextFormatHelper.ApplyShapeTextFrameTight(box, false);
            ApplyPlainTextBoxForScaleLabel(box, keepText, wBlock);

            float absBoxW;
            float absBoxH;
            try
            {
                // The box's real size after fitting is preferred. If it can't be read, the
                // measured width and an estimate from the font size are used.
                absBoxW = Math.Max(8f, box.Width);
                absBoxH = Math.Max(8f, box.Height);
            }
            catch
            {
                absBoxW = wBlock;
                absBoxH = EstimateScaleLabelHeightPt(box, normSample);
            }

            // This is the stored vertical gap between the label's bottom and the line's top, as a
            // fraction. For LineRt 0.9, BoxRt 0.8 and BoxRh 0.05, the gap is 0.05, which is 20 pt
            // on a 400 pt picture. Values outside -0.02 to 0.35, NaN or infinity fall back to the
            // resolved gap.
            float gapAnchor = (float)(ra.LineRt - ra.BoxRt - ra.BoxRh);
            float gapPt;
            if (!float.IsNaN(gapAnchor) && !float.IsInfinity(gapAnchor)
                && gapAnchor >= -0.02f && gapAnchor < 0.35f)
                gapPt = Math.Max(0.25f, (float)(gapAnchor * ih));
            else
                gapPt = Math.Max(0.25f, ResolveScaleBarTextLineGapPt(box, pic));

            // Only the gap comes from the stored box fractions. The horizontal position always
            // centres the box on the line.
            float absBoxLeft = absLineLeft + (absLineW - absBoxW) * 0.5f;
            float absBoxTop = absLineTop - gapPt - absBoxH;
            float minBoxL = pb.Left;
            float maxBoxR = pb.Left + iw;
            float minBoxT = pb.Top;
            float maxBoxB = pb.Top + ih;
            // The left edge is clamped first, then the right edge. A box wider than the picture
            // stays pinned to the picture's left edge.
            if (absBoxLeft < minBoxL) absBoxLeft = minBoxL;
            if (absBoxLeft + absBoxW > maxBoxR) absBoxLeft = Math.Max(minBoxL, maxBoxR - absBoxW);
            if (absBoxTop < minBoxT) absBoxTop = minBoxT;
            if (absBoxTop + absBoxH > maxBoxB) absBoxTop = Math.Max(minBoxT, maxBoxB - absBoxH);
            try
            {
                // Setter failures are ignored, so the box may keep its previous geometry.
                box.Left = absBoxLeft;
                box.Top = absBoxTop;
                box.Width = absBoxW;
                box.Height = absBoxH;
            }
            catch { /* ignore */ }
        }

        /// <summary>无法读取文本框尺寸时的估算高度（磅）。</summary>
        private static float EstimateScaleLabelHeightPt(Shape box, string labelPlain)
        {
            try
            {
                // The estimate is 1.35 times the font size, floored at 8 pt. If there is no
                // readable size above 0.5 pt, the picture inset constant is returned.
                float pt = (float)box.TextFrame.TextRange.Font.Size;
                if (pt > 0.5f)
                    return Math.Max(8f, pt * 1.35f);
            }
            catch
            {
                /* ignore */
            }
            return PictureScaleBarInsetPt;
        }

        private static void ApplyBottomRightScaleLayout(Shape pic, Shape line, Shape box)
        {
            // Stored fractional anchors take priority over the bottom-right computation.
            if (TryReadQuickScaleRelativeAnchor(box, out var ra))
            {
                ApplyQuickScaleRelativeLayout(pic, line, box, ra);
                return;
            }

            string keepText;
            try { keepText = box.TextFrame.TextRange.Text ?? string.Empty; }
            catch { keepText = string.Empty; }
            ScaleLabelTextFormatHelper.ApplyShapeTextFrameTight(box, true);
            string normSample = NormalizeScaleLabelText(keepText);
            float wBlock = ClampScaleLabelWidthToPictureBounds(pic, Math.Max(8f, MeasureScaleLabelWidth(normSample)));
            ApplyPlainTextBoxForScaleLabel(box, keepText, wBlock);
            float len;
            // The calibrated length is used only when the box is tagged as a calibrated bar and
            // the nm-per-pixel computation succeeds. Otherwise the line's current width is kept,
            // with a 2 pt minimum.
            if (string.Equals(GetTag(box, TagQsbCalBar), "1", StringComparison.Ordinal)
                && TryComputeCalibratedLineLengthPt(pic, box, out float calLenPt))
                len = calLenPt;
            else
                len = Math.Max(2f, Math.Abs(line.Width));
            float lw = Math.Max(0.25f, line.Line.Weight);
            float gap = ResolveScaleBarTextLineGapPt(box, pic);
            // The anchor may change the requested length, so its LengthPt replaces len before
            // anything is placed.
            var anchor = ComputeBottomRightForPicture(pic, len, lw, gap);
            len = anchor.LengthPt;

            try
            {
                line.Width = len;
                line.Left = anchor.X1;
                float lh = line.Height;
                // A zero-height horizontal line uses its stroke weight as its height, so its
                // centre lands on anchor.LineY.
                if (lh < 0.01f) lh = lw;
                line.Top = anchor.LineY - lh / 2f;
            }
            catch { /* ignore */ }

            // The label's bottom sits at anchor.TextBottom. The label is then centred on the line
            // and clamped to the picture horizontally.
            box.Top = anchor.TextBottom - box.Height;
            float left = anchor.X1 + len / 2f - box.Width / 2f;
            var pb = GetPictureSlideBounds(pic);
            if (left < pb.Left) left = pb.Left;
            float maxL = pb.Left + pb.Width - box.Width;
            if (left > maxL) left = maxL;
            box.Left = left;
        }

        /// <summary>
        /// 换图后保持比例尺线长不变（仅对齐右缘与底边）。须在文本框宽度已定稿后再调用。
        /// </summary>
        private static void ApplyBottomRightScaleLayoutPreserveLinePt(Shape pic, Shape line, Shape box)
        {
            float len;
            // The current line length is what gets preserved. If the width can't be read, 40 pt is
            // used.
            try { len = Math.Max(2f, Math.Abs(line.Width)); }
            catch { len = 40f; }
            // The right-edge fraction is kept and the width fraction is recomputed from the
            // preserved length, so the line keeps its right edge and its length changes only in
            // the leftward direction. For example, a right edge of 0.95 with a 60 pt line on a 300
            // pt picture gives a width of 0.2 and a left of 0.75.
            if (TryReadQuickScaleRelativeAnchor(box, out var ra) && pic.Width > 0.001f)
            {
                float lineW = Math.Max(2f, len);
                float lineRwNew = lineW / pic.Width;
                float lineRightEdge = ra.LineRl + ra.LineRw;
                ra = new QuickScaleRelativeAnchor(ra.BoxRl, ra.BoxRt, ra.BoxRw, ra.BoxRh,
                    lineRightEdge - lineRwNew, ra.LineRt, lineRwNew, ra.LineRh);
                ApplyQuickScaleRelativeLayout(pic, line, box, ra);
                // The layout is saved again so the stored fractions match the new picture size.
                try { PersistQuickScaleRelativeAnchorsFromPictureLayout(pic, line, box); }
                catch { /* ignore */ }
                return;
            }

            // Without anchors, this repeats the bottom-right layout using the current length
            // instead of a calibrated one. It then saves the anchors so later calls take the
            // fractional path.
            string keepText;
            try { keepText = box.TextFrame.TextRange.Text ?? string.Empty; }
            catch { keepText = string.Empty; }
            ScaleLabelTextFormatHelper.ApplyShapeTextFrameTight(box, true);
            string normSample = NormalizeScaleLabelText(keepText);
            float wBlock = ClampScaleLabelWidthToPictureBounds(pic, Math.Max(8f, MeasureScaleLabelWidth(normSample)));
            ApplyPlainTextBoxForScaleLabel(box, keepText, wBlock);
            float lw = Math.Max(0.25f, line.Line.Weight);
            float gap = ResolveScaleBarTextLineGapPt(box, pic);
            var anchor = ComputeBottomRightForPicture(pic, len, lw, gap);
            len = anchor.LengthPt;
            try
            {
                line.Width = len;
                line.Left = anchor.X1;
                float lh = line.Height;
                if (lh < 0.01f) lh = lw;
                line.Top = anchor.LineY - lh / 2f;
            }
            catch { /* ignore */ }
            box.Top = anchor.TextBottom - box.Height;
            float left = anchor.X1 + len / 2f - box.Width / 2f;
            var pb = GetPictureSlideBounds(pic);
            if (left < pb.Left) left = pb.Left;
            float maxL = pb.Left + pb.Width - box.Width;
            if (left > maxL) left = maxL;
            box.Left = left;
            try { PersistQuickScaleRelativeAnchorsFromPictureLayout(pic, line, box); }
            catch { /* ignore */ }
        }

        internal static bool TryComputeCalibratedLineLengthPtForSync(Shape pic, Shape box, out float lengthPt)
        {
            return TryComputeCalibratedLineLengthPt(pic, box, out lengthPt);
        }

        /// <summary>
        /// Converts the reference length in nm to source pixels, then to points using the displayed
        /// width per source pixel. For example, 1000 nm at 2 nm/px is 500 px; a 2000 px image shown
        /// 400 pt wide gives 0.2 pt/px, so the result is 100 pt.
        /// </summary>
        private static bool TryComputeCalibratedLineLengthPt(Shape pic, Shape box, out float lengthPt)
        {
            lengthPt = 0f;
            if (pic == null || box == null) return false;
            string refNm = GetTag(box, TagQsbRefNm);
            // A missing, unparsable or non-positive reference length fails the computation.
            if (string.IsNullOrEmpty(refNm)
                || !double.TryParse(refNm, NumberStyles.Float, CultureInfo.InvariantCulture, out double nmRef)
                || nmRef <= 0)
                return false;
            // The picture must carry a nm-per-pixel value and a positive source pixel width.
            if (!SemImageIntrinsicsTags.TryGetNmPerPixel(pic, out double nmPerPx)
                || !SemImageIntrinsicsTags.TryGetSourcePixelSize(pic, out int bw, out int _)
                || bw <= 0)
                return false;
            float w = pic.Width;
            if (w < 0.1f) return false;
            lengthPt = (float)(nmRef / nmPerPx * (w / bw));
            // Results below 2 pt are raised to 2 pt, matching the minimum line length used in
            // layout.
            if (lengthPt < 2f) lengthPt = 2f;
            return true;
        }

        /// <summary>嵌入图片幻灯片矩形右下（与 <see cref="ApplyBottomRightScaleLayout"/> 一致）。</summary>
        private static void PositionScaleBarGroupOnPicture(Shape pic, Shape grp)
        {
            if (pic == null || grp == null) return;
            // The group's bottom-right corner is placed at the picture's bottom-right, inset by
            // the resolved edge inset.
            var pb = GetPictureSlideBounds(pic);
            float inset = ResolvePictureScaleBarEdgeInsetPt(pic);
            grp.Left = pb.Left + pb.Width - inset - grp.Width;
            grp.Top = pb.Top + pb.Height - inset - grp.Height;
        }

        private static void PositionScaleBarGroupOnSlide(Slide slide, Shape grp)
        {
            if (slide == null || grp == null) return;
            // The slide's parent is accessed late-bound to read the slide size from PageSetup.
            dynamic presentation = slide.Parent;
            float slideW = (float)presentation.PageSetup.SlideWidth;
            float slideH = (float)presentation.PageSetup.SlideHeight;
            float m = SlideScaleBarCornerInsetPt;
            grp.Left = slideW - m - grp.Width;
            grp.Top = slideH - m - grp.Height;
        }

        /// <summary>
        /// 换图后修整比例尺：嵌入组仅重排至图片右下；独立的线与标签保持线长后重排。
        /// </summary>
        internal static void AfterPictureRasterCropPreserveCalibratedBar(Slide slide, Shape pic)
        {
            // Without a nm-per-pixel tag, this falls back to a general sync. Every exit path
            // brings this picture's scale bar to the front.
            if (slide == null || pic == null) return;
            if (!SemImageIntrinsicsTags.TryGetNmPerPixel(pic, out double nmPerPx))
            {
                SyncScaleBarsForPicture(slide, pic);
                BringQuickScaleForPictureIdToFront(slide, pic.Id);
                return;
            }

            string piKey = pic.Id.ToString(CultureInfo.InvariantCulture);
            var all = new List<Shape>();
            // The search is recursive, so scale-bar shapes nested inside groups are matched too.
            // Shapes match on the quick-scale marker and on this picture's id written in invariant
            // culture.
            AppendShapesRecursive(slide.Shapes, all);
            var rel = new List<Shape>();
            foreach (Shape s in all)
            {
                if (!string.Equals(GetTag(s, TagQuickScale), "1", StringComparison.Ordinal)) continue;
                if (!string.Equals(GetTag(s, TagPicId), piKey, StringComparison.Ordinal)) continue;
                rel.Add(s);
            }

            if (rel.Count == 0)
            {
                BringQuickScaleForPictureIdToFront(slide, pic.Id);
                return;
            }

            // If a shape is tagged as a group, it is only moved. Its contents are not relaid, and
            // the move happens only if the shape's runtime type is really a group.
            Shape grp = rel.FirstOrDefault(s => string.Equals(GetTag(s, TagKind), KindGroup, StringComparison.Ordinal));
            if (grp != null)
            {
                try
                {
                    if ((int)((dynamic)grp).Type == MsoGroupType)
                        PositionScaleBarGroupOnPicture(pic, grp);
                }
                catch
                {
                    /* ignore */
                }

                BringQuickScaleForPictureIdToFront(slide, pic.Id);
                return;
            }

            // If no line and label pair can be resolved, nothing moves. The bar is still brought
            // to the front.
            if (!TryResolveQsbLineAndText(rel, out Shape lineShape, out Shape textShape))
            {
                BringQuickScaleForPictureIdToFront(slide, pic.Id);
                return;
            }

            ApplyBottomRightScaleLayoutPreserveLinePt(pic, lineShape, textShape);
            BringQuickScaleForPictureIdToFront(slide, pic.Id);
        }
    }
}
