/*
 * Builds a scale-bar pair on a slide: a label textbox is created first, written, styled, given
 * tight margins and paragraph formatting, then moved so its measured bottom sits on textBottom and
 * clamped horizontally inside the anchor picture (or the slide). Only then is the horizontal line
 * added. Both shapes are tagged, bound to the anchor when one is given, and brought to the front.
 * The text has to be written and styled before its height and width are read, or the placement
 * would use the estimated size.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Models;

namespace EVNERIA.Services
{
    /// <summary>
    /// 「快速比例尺」：插入「横线 + 文本框」比例尺对。
    /// 坐标单位：磅（<see cref="Shape.Left"/>/<see cref="Shape.Top"/>/<see cref="Shape.Width"/> 等）。
    /// </summary>
    internal static partial class QuickScaleBarService
    {
        /// <summary>
        /// 插入「横线 + 文字」比例尺对。线用横向坐标 <paramref name="x1"/>→<paramref name="x1"/>+<paramref name="lengthPt"/>，
        /// <paramref name="lineY"/> 为横杠所在 Y；文本框底边对齐 <paramref name="textBottom"/>，
        /// <paramref name="textLeft"/> 为文本框左边缘（若 <paramref name="centerTextUnderLine"/> 为真则按横线中点水平居中）。
        /// 线宽按 <paramref name="weight"/> 设，<paramref name="lineColorOleRgb"/> 为 OLE BGR 整型。
        /// Tag：线与文本框均写装饰标记、<see cref="TagQuickScale"/>=1 与各自的 <see cref="TagKind"/>；
        /// 文本框另写 <see cref="TagVGapPt"/>=<paramref name="gapTextBottomToLineTopPtForTag"/>。
        /// </summary>
        private static (Shape line, Shape text) InsertScaleBarShapes(
            Slide slide,
            Shape anchor,
            float textLeft,
            float textBottom,
            float x1,
            float lineY,
            float lengthPt,
            float weight,
            int lineColorOleRgb,
            string scaleLabelText,
            float labelWidth,
            SemScaleCapturedTextStyle? capturedTextStyle,
            float gapTextBottomToLineTopPtForTag,
            bool centerTextUnderLine,
            bool persistCaptureRelAnchor = true)
        {
            // 文本框初始高度：按字号估算（至少 24 pt），初始顶边 = textBottom − 高度。
            dynamic ss = slide;
            // The captured font size is used only when it is positive; otherwise the default label
            // size applies, matching the font size set further down.
            float b = capturedTextStyle.HasValue && capturedTextStyle.Value.FontSizePt > 0f
                ? capturedTextStyle.Value.FontSizePt
                : LabelFontSizePt;
            // Estimated height is three times the font size with a floor of 24 pt: a 10 pt font
            // gives 30 pt, while a 6 pt font gives 18, raised to 24.
            float textBoxH = Math.Max(24f, b * 3f);
            float textTop = textBottom - textBoxH;

            // The initial width is clamped to 1.5–28 pt, so a labelWidth of 60 starts at 28.
            float effectiveTextWidth = Math.Max(1.5f, Math.Min(28f, labelWidth));
            // The first argument 1 is the horizontal text orientation.
            Shape textBox = ss.Shapes.AddTextbox(1, textLeft, textTop, effectiveTextWidth, textBoxH);
            dynamic tr = textBox.TextFrame.TextRange;

            // 先写文字再套样式，再量宽再居中。
            tr.Text = scaleLabelText ?? string.Empty;

            // === 套用文本样式 ===
            if (capturedTextStyle.HasValue)
            {
                SemScaleCapturedTextStyle cs = capturedTextStyle.Value;
                tr.Font.Name = string.IsNullOrEmpty(cs.FontName) ? LabelFontName : cs.FontName;
                tr.Font.Size = cs.FontSizePt > 0f ? cs.FontSizePt : LabelFontSizePt;
                // Office tri-state values are used here: -1 means true and 0 means false.
                tr.Font.Bold = cs.Bold ? -1 : 0;
                tr.Font.Italic = cs.Italic ? -1 : 0;
                // Color and alignment failures are swallowed so the label is still created.
                try { tr.Font.Color.RGB = cs.FontColorRgb; } catch { /* 忽略配色不支持 */ }
                try { tr.ParagraphFormat.Alignment = (PpParagraphAlignment)cs.ParagraphAlign; } catch { }
            }
            else
            {
                tr.Font.Size = LabelFontSizePt;
                tr.Font.Name = LabelFontName;
                // Without a captured style, the label text takes the line color.
                try { tr.Font.Color.RGB = lineColorOleRgb; } catch { /* ignore */ }
                try { tr.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignCenter; } catch { }
            }

            // === 文本框内边距（tight）须在套样式后作用 ===
            ScaleLabelTextFormatHelper.ApplyShapeTextFrameTight(textBox, true);

            // === 段落格式 ===
            if (capturedTextStyle.HasValue)
            {
                SemScaleCapturedTextStyle cs = capturedTextStyle.Value;
                ScaleLabelTextFormatHelper.ApplyParagraphFormat(textBox, cs.ParaSpaceBeforePt, cs.ParaSpaceAfterPt, cs.LineSpacingRule, cs.LineSpacing);
            }
            else
            {
                ScaleLabelTextFormatHelper.ApplyParagraphFormat(textBox, 0f, 0f, 0, 0f); // fallback: 不设段前段后间距
            }

            // This call receives the raw labelWidth rather than the clamped width; the Height and
            // Width read below are taken after it.
            ApplyPlainTextBoxForScaleLabel(textBox, scaleLabelText ?? string.Empty, labelWidth);

            // === 写完样式再存放 ===
            textBox.Top = textBottom - textBox.Height;  // 用真实高度重算 Top，让文本框底边对齐 textBottom

            // 水平位置：居中于横线中点（或取 textLeft），再夹到图片（无图时为幻灯片）左右边界内。
            float left;
            if (centerTextUnderLine)
            {
                // Centering trace: with x1=100, lengthPt=50 and a 20 pt wide box, left = 100+25−10
                // = 115.
                left = x1 + lengthPt / 2f - textBox.Width / 2f;
            }
            else
            {
                left = textLeft;
            }
            if (anchor != null)
            {
                // The left edge is clamped first, then the right. If the box is wider than the
                // picture, maxL falls below bs.Left and the second clamp wins: with bs.Left=0,
                // width 10 and box 20, left becomes −10.
                var bs = GetPictureSlideBounds(anchor);
                if (left < bs.Left) { left = bs.Left; }
                float maxL = bs.Left + bs.Width - textBox.Width;
                if (left > maxL) { left = maxL; }
            }
            else
            {
                // With no anchor, the bounds are 0 to the presentation's slide width.
                dynamic par2 = ((dynamic)slide).Parent;
                float slideW = (float)par2.PageSetup.SlideWidth;
                if (left < 0f) { left = 0f; }
                float maxL = slideW - textBox.Width;
                if (left > maxL) { left = maxL; }
            }
            textBox.Left = left;

            float rightX = x1 + lengthPt;               // 横线终点横坐标
            // The line runs from x1 to x1+lengthPt at a single Y, so it is always horizontal.
            Shape line = ss.Shapes.AddLine(x1, lineY, rightX, lineY);
            try
            {
                // Both settings share one try block, so a failure on the color also skips the
                // weight.
                line.Line.ForeColor.RGB = lineColorOleRgb;
                line.Line.Weight = weight;
            }
            catch { /* 忽略配色/线宽 API 异常 */ }

            SetTagSafe(line, "EVNERIA_SEM_DECOR", "1");
            SetTagSafe(line, TagQuickScale, "1");
            SetTagSafe(line, TagKind, KindLine);

            SetTagSafe(textBox, "EVNERIA_SEM_DECOR", "1");
            SetTagSafe(textBox, TagQuickScale, "1");
            SetTagSafe(textBox, TagKind, KindText);
            // Invariant culture keeps the decimal separator fixed whatever the system locale.
            SetTagSafe(textBox, TagVGapPt, gapTextBottomToLineTopPtForTag.ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (anchor != null)
            {
                // Companion binding happens only with an anchor, and relative anchors are
                // persisted only when the capture template supplies them.
                SemPictureBindIdService.BindCompanion(line, anchor);
                SemPictureBindIdService.BindCompanion(textBox, anchor);
                // 将捕获模板的相对矩形持久化为文本框上的相对锚点。
                if (persistCaptureRelAnchor)
                {
                    try
                    {
                        double r1, r2, r3, r4, r5, r6, r7, r8;
                        if (SemScaleReplicationService.TryGetCapturedDecorRelativeRects(out r1, out r2, out r3, out r4, out r5, out r6, out r7, out r8))
                        {
                            PersistQuickScaleRelativeAnchorsFromCaptureTemplate(textBox, r1, r2, r3, r4, r5, r6, r7, r8);
                        }
                    }
                    catch { /* 静默 */ }
                }
            }

            // 置于最前
            try
            {
                dynamic frontLine = line;
                // The value 0 brings the shape to the front; the line goes first, so the textbox
                // ends up above it.
                frontLine.ZOrder(0 /* msoBringToFront */);
            }
            catch { /* 忽略 ZOrder API 异常 */ }
            try
            {
                dynamic frontText = textBox;
                frontText.ZOrder(0);
            }
            catch { /* 忽略 ZOrder API 异常 */ }

            // Returned as a tuple in line, text order.
            return (line, textBox);
        }
    }
}
