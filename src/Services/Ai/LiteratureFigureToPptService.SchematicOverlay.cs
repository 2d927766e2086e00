/*
 * Draws a vector redraw of a parsed figure on a PowerPoint slide, in an area the same size as the
 * source picture and placed to its right. Analysis coordinates are fractions of the picture's
 * width and height, scaled into that area. A faded copy of the picture is added first, then either
 * ring sectors or boxes, then arrows, then text boxes, so each later group sits above the earlier
 * ones. Every shape added is counted, and styling errors are caught per shape so that one failure
 * does not stop the others.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using MSO = Microsoft.Office.Core;

namespace EVNERIA.Services.Ai
{
    /// <summary>
    /// PPT 示意图解析服务：
    /// 把解析得到的 box/arrow/text 坐标作为 PPT 原生矢量形状绘制到原图副本上，
    /// 产生"底图分辨率无损 + 示意图坐标精确 + 箭头/文字矢量化"的混合布局。
    /// </summary>
    internal static partial class LiteratureFigureToPptService
    {
        /// <summary>
        /// 在 slide 中调用：先在 sourcePic 右侧复制一份原图并降低透明度作为底层，
        /// 再依次插入 box/arrow/text 矢量形状；返回实际绘制数量用于 UI 反馈。
        /// </summary>
        internal static int BuildSchematicOverlay(Slide slide, Shape sourcePic, LiteratureFigureAnalysis analysis)
        {
            // If any input is null, nothing is drawn and the count is 0.
            if (slide == null || sourcePic == null || analysis == null) return 0;

            // Leaves an 18pt gap after the picture. For example, a picture at Left 50 with Width
            // 300 puts the overlay's left edge at 368.
            float left = sourcePic.Left + sourcePic.Width + 18f; // 紧贴原图右侧
            float top = sourcePic.Top;
            float width = sourcePic.Width;
            float height = sourcePic.Height;

            int count = 0;
            // Shapes are added through a dynamic reference to the slide, so those calls bind at
            // run time.
            dynamic slideDyn = slide;

            bool isRingLayout = IsRingLayout(analysis);

            // 先复制左侧原图并淡化作为背景参考；失败不影响后续
            try
            {
                // Duplicate returns a range, and COM collections are 1-based, so the copy is item
                // 1.
                ShapeRange dup = sourcePic.Duplicate();
                if (dup != null && dup.Count >= 1)
                {
                    Shape bgShape = dup[1];
                    bgShape.Left = left;
                    bgShape.Top = top;
                    bgShape.Width = width;
                    bgShape.Height = height;
                    // Both transparency routes are tried, each in its own catch, so if one fails
                    // the other still runs.
                    try { bgShape.Fill.Transparency = 0.55f; } catch { }
                    try { ((dynamic)bgShape).PictureFormat.Transparency = 0.55f; } catch { }
                    // The background counts as one drawn shape only when the duplicate succeeded.
                    count++;
                }
            }
            catch { }

            // Ring layout 专属自动绘图
            if (isRingLayout)
            {
                // For ring layouts, sectors take the place of boxes.
                count += AddRingSectors(slideDyn, left, top, width, height, analysis);
            }

            // box（半透明实体矩形）——跳过 ring layout，避免圆柱表面被遮挡
            if (!isRingLayout && analysis.Boxes != null)
            {
                foreach (LiteratureBox box in analysis.Boxes)
                {
                    int shapeType = box.Rounded
                        ? (int)MSO.MsoAutoShapeType.msoShapeRoundedRectangle
                        : (int)MSO.MsoAutoShapeType.msoShapeRectangle;
                    // Box fractions scale like the other shapes: X 0.1 on a 300pt-wide area gives
                    // left + 30. Each side is at least 8pt so tiny boxes stay visible.
                    Shape dr = slideDyn.Shapes.AddShape(
                        shapeType,
                        left + (float)(box.X * width),
                        top + (float)(box.Y * height),
                        Math.Max(8f, (float)(box.W * width)),
                        Math.Max(8f, (float)(box.H * height)));
                    try
                    {
                        dynamic drDyn = dr;
                        int fillRgb;
                        // A box gets a mostly opaque solid fill only when its fill colour parses.
                        // Otherwise it is drawn as an outline only.
                        if (TryParseHtmlColor(box.Fill, out fillRgb))
                        {
                            drDyn.Fill.Visible = MSO.MsoTriState.msoTrue;
                            drDyn.Fill.Solid();
                            drDyn.Fill.ForeColor.RGB = fillRgb;
                            drDyn.Fill.Transparency = 0.15f;
                        }
                        else
                        {
                            drDyn.Fill.Visible = MSO.MsoTriState.msoFalse;
                        }
                        drDyn.Line.Visible = MSO.MsoTriState.msoTrue;
                        int strokeRgb;
                        drDyn.Line.Weight = 1.25f;
                        // If the stroke colour does not parse, the outline falls back to 0x333333.
                        drDyn.Line.ForeColor.RGB = TryParseHtmlColor(box.Stroke, out strokeRgb) ? strokeRgb : 0x333333;
                    }
                    catch { }
                    count++;
                }
            }

            // arrow（直线 + 末端三角箭头）
            if (analysis.Arrows != null)
            {
                foreach (LiteratureArrow arrow in analysis.Arrows)
                {
                    float x1 = left + (float)(arrow.X1 * width);
                    float y1 = top + (float)(arrow.Y1 * height);
                    float x2 = left + (float)(arrow.X2 * width);
                    float y2 = top + (float)(arrow.Y2 * height);
                    // The arrowhead is set on the end of the line, so it points at (X2, Y2).
                    Shape line = slideDyn.Shapes.AddLine(x1, y1, x2, y2);
                    try
                    {
                        dynamic lineDyn = line.Line;
                        lineDyn.Weight = 1.5f;
                        lineDyn.ForeColor.RGB = 0x1F2937;
                        lineDyn.EndArrowheadStyle = MSO.MsoArrowheadStyle.msoArrowheadTriangle;
                        lineDyn.EndArrowheadLength = MSO.MsoArrowheadLength.msoArrowheadLengthMedium;
                        lineDyn.EndArrowheadWidth = MSO.MsoArrowheadWidth.msoArrowheadWidthMedium;
                    }
                    catch { }
                    count++;
                }
            }

            // text（文本框）
            if (analysis.Texts != null)
            {
                foreach (LiteratureText text in analysis.Texts)
                {
                    float tx = left + (float)(text.X * width);
                    float ty = top + (float)(text.Y * height);
                    // Minimum sizes of 24 by 14 points keep empty or tiny text areas usable.
                    float tw = Math.Max(24f, (float)(text.W * width));
                    float th = Math.Max(14f, (float)(text.H * height));
                    Shape tr = slideDyn.Shapes.AddTextbox(
                        (int)MSO.MsoTextOrientation.msoTextOrientationHorizontal,
                        tx, ty, tw, th);
                    try
                    {
                        dynamic trDyn = tr;
                        trDyn.TextFrame.WordWrap = MSO.MsoTriState.msoTrue;
                        trDyn.TextFrame.TextRange.Text = text.Text ?? string.Empty;
                        // FontScale is a fraction of the area height: 0.04 × 300 gives 12pt.
                        // Values of 0.005 or less use 3.5% of the height with an 8pt floor, so 300
                        // gives 10.5pt. Either result is then clamped to 7–28pt.
                        float fontSize = text.FontScale > 0.005 ? (float)(text.FontScale * height) : Math.Max(8f, height * 0.035f);
                        trDyn.TextFrame.TextRange.Font.Size = Math.Max(7f, Math.Min(28f, fontSize));
                        trDyn.TextFrame.TextRange.Font.Color.RGB = 0x111827;
                        // No fill and no outline, so only the text shows over the faded
                        // background.
                        trDyn.Fill.Visible = MSO.MsoTriState.msoFalse;
                        trDyn.Line.Visible = MSO.MsoTriState.msoFalse;
                    }
                    catch { }
                    count++;
                }
            }

            // The total includes the background copy and the sector count returned by
            // AddRingSectors.
            return count;
        }
    }
}
