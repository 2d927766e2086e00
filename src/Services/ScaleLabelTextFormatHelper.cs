/*
 * Formats PowerPoint label text boxes through COM by zeroing their margins, anchoring text at the
 * top and turning on shape-to-fit sizing, either on one line or with word wrap. The tightening
 * entry points first switch auto-size off and squeeze the box to 1pt, then reapply the tight
 * settings so auto-size regrows the box from a narrow width to fit its text. The capped variant
 * then checks the regrown width; if it is too wide, it pins the width to the cap and reapplies the
 * settings with wrap on, so the text breaks into lines instead. Each COM write is guarded on its
 * own, so one rejected property does not block the rest. Paragraph spacing is handled separately
 * and independently of the sizing.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 标度尺类文本框（[通量]、16 J/(cm²·h) 等）去边距 + 可选「整句宽度封顶后自动换行」，
    /// 避免长标注截断。
    /// </summary>
    internal static class ScaleLabelTextFormatHelper
    {
        /// <summary>
        /// MsoTriState and auto-size values are kept as plain ints because they are assigned
        /// through dynamic COM objects rather than typed enums.
        /// </summary>
        private const int MsoTrue = -1;
        private const int MsoFalse = 0;
        private const int MsoTextFrame2AutoSizeShapeToFitText = 2;
        private const int MsoTextFrame2AutoSizeNone = 0;
        private const int MsoAnchorTop = 1;

        /// <summary>
        /// 坐标轴 caption 专用——仅去内边距（Left/Right/Top/Bottom = 0）并随整句伸缩宽度，
        /// <b>不启用 WordWrap</b>，保证 caption 文本占单行，避免截断坐标轴标题。
        /// </summary>
        public static void TightenCaptionLabelToText(Shape box)
        {
            if (box == null)
                return;
            // Order matters: shrinking first makes the following shape-to-fit size the box from
            // the text alone, not from whatever width the box had before.
            TryResizeTextBoxToNarrowBeforeShapeToFitText(box);
            ApplyShapeTextFrameTight(box, useWordWrap: false);
        }

        /// <summary>
        /// 去四边内边距；<paramref name="useWordWrap"/> 为 false 时为 msoFalse（保留单行 + 按文本伸缩）。
        /// </summary>
        public static void ApplyShapeTextFrameTight(Shape box, bool useWordWrap = true)
        {
            if (box == null)
                return;
            // The same tri-state value is written to both the newer and the legacy frame, so the
            // two stay consistent.
            int ww = useWordWrap ? MsoTrue : MsoFalse;
            try
            {
                dynamic tf2 = box.TextFrame2;
                tf2.WordWrap = ww;
                tf2.AutoSize = MsoTextFrame2AutoSizeShapeToFitText;
                tf2.MarginLeft = 0f;
                tf2.MarginRight = 0f;
                tf2.MarginTop = 0f;
                tf2.MarginBottom = 0f;
                tf2.VerticalAnchor = MsoAnchorTop;
            }
            catch { /* 老版本 Office 可能无 TextFrame2 */ }
            // The legacy TextFrame is written even when TextFrame2 succeeded, and in a separate
            // try, so a failure on the first interface never skips the second.
            try
            {
                dynamic tf = box.TextFrame;
                tf.WordWrap = ww;
                tf.AutoSize = PpAutoSize.ppAutoSizeShapeToFitText;
                tf.MarginLeft = 0f;
                tf.MarginRight = 0f;
                tf.MarginTop = 0f;
                tf.MarginBottom = 0f;
            }
            catch { }
        }

        /// <summary>
        /// 去内边距 + AutoSize 紧贴文本（单行）；若 <paramref name="maxWidthPt"/> 非空，则整句宽超过该值时
        /// 将文本框宽度强制封顶并启用 Wrap + Shape-to-Fit-Text。
        /// </summary>
        public static void TightenScaleLabelToTextWithMaxWidth(Shape box, float? maxWidthPt)
        {
            if (box == null)
                return;
            TryResizeTextBoxToNarrowBeforeShapeToFitText(box);
            ApplyShapeTextFrameTight(box, useWordWrap: false);

            if (maxWidthPt == null)
                return;

            // The cap never goes below 8pt; for example maxWidthPt 5 becomes 8, while 120 stays
            // 120.
            float cap = Math.Max(8f, maxWidthPt.Value);
            try
            {
                // Half a point of tolerance: a box 120.4pt wide with a cap of 120 still counts as
                // fitting and keeps its single line.
                if (box.Width <= cap + 0.5f)
                    return;

                // 先关闭自动伸展，避免 AutoSize=Yes 时 Width 被改动无效
                try
                {
                    dynamic tf2 = box.TextFrame2;
                    tf2.AutoSize = 0;
                }
                catch { }
                try
                {
                    box.TextFrame.AutoSize = PpAutoSize.ppAutoSizeNone;
                }
                catch { }

                try
                {
                    dynamic tf2 = box.TextFrame2;
                    tf2.WordWrap = MsoTrue;
                }
                catch { }
                try
                {
                    dynamic tf = box.TextFrame;
                    tf.WordWrap = MsoTrue;
                }
                catch { }

                try
                {
                    // Because auto-size was switched off just above, this width assignment holds
                    // instead of being recomputed.
                    box.Width = cap;
                }
                catch { }

                // Shape-to-fit comes back on here, but with wrap enabled the cap width stays fixed
                // and the box grows in height to hold the wrapped lines.
                ApplyShapeTextFrameTight(box, useWordWrap: true);
            }
            catch { /* 忽略：保持已有几何 */ }
        }

        /// <summary>关闭自动伸缩并把宽度压到 1pt，使随后的 Shape-to-Fit-Text 从窄宽度重新按文本量取尺寸。</summary>
        private static void TryResizeTextBoxToNarrowBeforeShapeToFitText(Shape box)
        {
            try
            {
                dynamic tf2 = box.TextFrame2;
                // Zero is the same value as MsoTextFrame2AutoSizeNone.
                tf2.AutoSize = 0;
            }
            catch { }
            try
            {
                box.TextFrame.AutoSize = PpAutoSize.ppAutoSizeNone;
            }
            catch { }
            try
            {
                box.Width = 1f;
            }
            catch { }
        }

        /// <summary>
        /// 对文本框内每个段落写入 SpaceBefore / SpaceAfter；LineSpacingRule 尽量写入，
        /// <paramref name="lineSpacing"/> 大于 0 时再写 LineSpacing。任何 COM 失败均忽略。
        /// </summary>
        public static void ApplyParagraphFormat(Shape box, float spaceBeforePt, float spaceAfterPt, int lineSpacingRule, float lineSpacing)
        {
            if (box == null)
                return;
            try
            {
                dynamic tr = box.TextFrame.TextRange;
                // COM paragraph indexes start at 1, so the loop runs from 1 to Count; text with no
                // paragraphs skips the loop.
                int n = (int)tr.Paragraphs().Count;
                for (int i = 1; i <= n; i++)
                {
                    dynamic para = tr.Paragraphs(i);
                    // These two writes have no inner try, so if one throws, the outer catch ends
                    // the whole loop and later paragraphs keep their old spacing.
                    para.ParagraphFormat.SpaceBefore = spaceBeforePt;
                    para.ParagraphFormat.SpaceAfter = spaceAfterPt;
                    // The rule only says whether SpaceWithin counts lines or points, so it is
                    // written only together with a positive spacing.
                    try { if (lineSpacing > 0f) para.ParagraphFormat.LineRuleWithin = lineSpacingRule; } catch { }
                    try
                    {
                        // A line spacing of zero or below leaves the existing rule and spacing
                        // unchanged.
                        if (lineSpacing > 0f)
                            para.ParagraphFormat.SpaceWithin = lineSpacing;
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
