/*
 * Rebuilds one captured scale-bar decoration (a line, a text box or an auto shape) on a slide at a
 * position and size taken from the snapshot's relative fields. The relative fields are scaled by
 * tw and th and offset from the picture's top-left corner. Font sizes, line weights and paragraph
 * spacing are multiplied by a single fontAndLineScale factor. Once a shape exists, it is tagged
 * with the picture's Id and reference size and then brought to the front.
 */
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi.Enums;
using System;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Models;

namespace EVNERIA.Services
{
    internal static partial class SemScaleReplicationService
    {
        #region 1:1 重建 — 刻度棒线段 / 文字框 / 框线（1:1 Rebuild：tick segments, labels, boxes）

        private static void CreateDecorationOnSlide(Slide slide, Shape pic,
            DecorationSnapshot snap, float tw, float th, float fontAndLineScale, float refPicW, float refPicH)
        {
            // Example: pic.Left=100, RelLeft=0.25 and tw=400 give absLeft=100+100=200; width and
            // height are not offset.
            float absLeft = pic.Left + (float)(snap.RelLeft * tw);
            float absTop = pic.Top + (float)(snap.RelTop * th);
            float absW = (float)(snap.RelWidth * tw);
            float absH = (float)(snap.RelHeight * th);

            Shape sh = null;
            try
            {
                // A ShapeType matching none of the branches leaves sh null, so nothing is created
                // or tagged.
                if (snap.ShapeType == MsoLine)
                {
                    // 用直线近似当前 LineSegment。
                    // Approximate the captured LineSegment with a straight PowerPoint line,
                    // either horizontal or vertical.
                    float x1 = absLeft, y1 = absTop + absH / 2f;
                    float x2 = absLeft + absW, y2 = y1;
                    // The line is vertical when it is more than 1.5 times taller than wide. For
                    // example, absW=2 and absH=10 give a line from (absLeft+1, absTop) to
                    // (absLeft+1, absTop+10). Otherwise the line is horizontal through the box's
                    // vertical centre.
                    if (absH > absW * 1.5f)
                    {
                        // 竖线强制 x1=x2。
                        x1 = absLeft + absW / 2f; y1 = absTop;
                        x2 = x1; y2 = absTop + absH;
                    }
                    sh = (Shape)((dynamic)slide).Shapes.AddLine(x1, y1, x2, y2);
                    if (snap.LineForeColorRgb.HasValue) sh.Line.ForeColor.RGB = snap.LineForeColorRgb.Value;
                    // Line weight is scaled by the same factor as fonts, so strokes keep their
                    // size relative to the text.
                    if (snap.LineWeight.HasValue) sh.Line.Weight = snap.LineWeight.Value * fontAndLineScale;
                    // A dash style that cannot be set is ignored, and the line keeps its default
                    // style.
                    try { ((dynamic)sh.Line).DashStyle = snap.LineDashStyle; } catch { }
                    // 旋转角保留为近似属性
                    // Rotation is retained as approximate metadata.
                    sh.Rotation = snap.Rotation;
                }
                else if (snap.ShapeType == MsoTextBox)
                {
                    // 文字框：宽高最小 8pt。
                    // Textbox: width and height at least 8pt.
                    sh = (Shape)((dynamic)slide).Shapes.AddTextbox(
                        (int)MsoTextOrientation.msoTextOrientationHorizontal,
                        absLeft,
                        absTop,
                        Math.Max(8f, absW),
                        Math.Max(8f, absH));
                    dynamic tr = sh.TextFrame.TextRange;
                    tr.Text = snap.Text ?? string.Empty;
                    tr.Font.Name = snap.FontName ?? "Arial";
                    // Example: FontSize 10 with scale 0.3 gives 3, which is raised to the 4pt
                    // floor.
                    tr.Font.Size = Math.Max(4f, snap.FontSize * fontAndLineScale);
                    // -1 and 0 are the COM true and false values the interop Font properties
                    // expect.
                    tr.Font.Bold = snap.FontBold ? -1 : 0;
                    tr.Font.Italic = snap.FontItalic ? -1 : 0;
                    try { tr.Font.Color.RGB = snap.FontColorRgb; } catch { }
                    try { tr.ParagraphFormat.Alignment = (Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment)snap.ParagraphAlign; } catch { }
                    // 关键：紧内边距
                    // Critical: tight margins
                    ScaleLabelTextFormatHelper.ApplyShapeTextFrameTight(sh, true);
                    // Paragraph spacing is scaled like the font, so label spacing stays
                    // proportional to the text.
                    float sb = (float)(snap.ParaSpaceBeforePt * fontAndLineScale);
                    float sa = (float)(snap.ParaSpaceAfterPt * fontAndLineScale);
                    ScaleLabelTextFormatHelper.ApplyParagraphFormat(sh, sb, sa, snap.LineSpacingRule, snap.LineSpacing);
                    sh.Rotation = snap.Rotation;
                }
                else if (snap.ShapeType == MsoAutoShape && snap.AutoShapeType.HasValue)
                {
                    // Each side has a 2pt floor, so a captured zero-size box still produces a
                    // visible shape.
                    sh = (Shape)((dynamic)slide).Shapes.AddShape(snap.AutoShapeType.Value, absLeft, absTop, Math.Max(2f, absW), Math.Max(2f, absH));
                    sh.Rotation = snap.Rotation;
                    if (snap.FillForeColorRgb.HasValue)
                    {
                        // The fill is made visible before the colour is applied, because a colour
                        // on a hidden fill would not show.
                        try { dynamic fill = sh.Fill; fill.Visible = (int)MsoTriState.msoTrue; fill.ForeColor.RGB = snap.FillForeColorRgb.Value; }
                        catch { }
                    }
                    // The outline is styled only when LineVisible is true. When it is false the
                    // outline is hidden, and when it is null the new shape keeps its default line.
                    if (snap.LineVisible == true)
                    {
                        if (snap.AutoShapeLineForeColorRgb.HasValue)
                        {
                            try
                            {
                                dynamic line = sh.Line;
                                line.Visible = (int)MsoTriState.msoTrue;
                                line.ForeColor.RGB = snap.AutoShapeLineForeColorRgb.Value;
                                if (snap.AutoShapeLineWeight.HasValue)
                                    line.Weight = snap.AutoShapeLineWeight.Value * fontAndLineScale;
                            }
                            catch { }
                        }
                    }
                    else if (snap.LineVisible == false)
                    {
                        try { ((dynamic)sh.Line).Visible = (int)MsoTriState.msoFalse; } catch { }
                    }
                }
            }
            catch { return; }

            // Any exception while creating the shape returns early above, so tags and z-order are
            // applied only to a shape that was created.
            if (sh != null)
            {
                try
                {
                    // Tagging runs before the z-order call in the same try block. If tagging
                    // throws, the shape stays on the slide but is not moved to the front.
                    PersistSemDecorationLayoutTags(sh, snap, pic.Id, refPicW, refPicH);
                    ((dynamic)sh).ZOrder((int)MsoZOrderCmd.msoBringToFront);
                }
                catch { }
            }
        }

        #endregion
    }
}
