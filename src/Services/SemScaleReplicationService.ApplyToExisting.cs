/*
 * Moves and restyles an existing decoration shape around a picture using a saved snapshot whose
 * position and size are stored as fractions of the picture's width and height. Stroke weights,
 * font size and paragraph spacing are multiplied by one factor, the smaller of the picture's width
 * and height ratios to the reference size. Lines, text boxes and auto shapes each get their own
 * placement rules, and other shape types are left untouched. Any exception is swallowed, so an
 * update that fails partway keeps whatever it had already set.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// SEM 스케일바 인스턴스 복제 서비스
    /// 레퍼런스(Source) 혹은 생성된 인스턴스(Target)의 반대편에 스케일바를 생성
    /// </summary>
    internal static partial class SemScaleReplicationService
    {
        private static void ApplyDecorationLayoutToExistingShape(Shape sh, Shape pic, DecorationSnapshot snap, float refPicW, float refPicH)
        {
            // Clamping the reference size to a tiny positive value keeps the divisions below from
            // producing infinity or NaN when the snapshot recorded a zero size.
            refPicW = Math.Max(0.000001f, refPicW);
            refPicH = Math.Max(0.000001f, refPicH);

            float curW = pic.Width;
            float curH = pic.Height;
            // Taking the smaller ratio scales sizes uniformly; for example, a 100x50 reference and
            // a 200x75 current picture give min(2, 1.5) = 1.5.
            float s = (float)Math.Min(curW / refPicW, curH / refPicH);

            // Relative offsets are mapped back to slide points, so RelLeft 0.1 on a 200-wide
            // picture puts the left edge 20 points right of the picture.
            float L = pic.Left + (float)(snap.RelLeft * curW);
            float T = pic.Top + (float)(snap.RelTop * curH);
            float w = (float)(snap.RelWidth * curW);
            float h = (float)(snap.RelHeight * curH);

            try
            {
                switch (snap.ShapeType)
                {
                    case MsoLine:
                        float x1 = L;
                        float y1 = T + h / 2f;
                        float x2 = L + w;
                        float y2 = y1;
                        // A line runs horizontally through the box's vertical middle unless the
                        // box is more than 1.5 times taller than wide; then it runs vertically
                        // through the horizontal middle.
                        if (h > w * 1.5f)
                        {
                            x1 = L + w / 2f;
                            y1 = T;
                            x2 = x1;
                            y2 = T + h;
                        }
                        sh.Left = Math.Min(x1, x2);
                        sh.Top = Math.Min(y1, y2);
                        // The 0.01 floor keeps a flat line's zero extent from being written as its
                        // width or height.
                        sh.Width = Math.Max(Math.Abs(x2 - x1), 0.01f);
                        sh.Height = Math.Max(Math.Abs(y2 - y1), 0.01f);
                        sh.Rotation = snap.Rotation;
                        if (snap.LineForeColorRgb.HasValue)
                        {
                            try { sh.Line.ForeColor.RGB = snap.LineForeColorRgb.Value; } catch { }
                        }
                        if (snap.LineWeight.HasValue)
                            sh.Line.Weight = Math.Max(0.25f, snap.LineWeight.Value * s);
                        try
                        {
                            dynamic dl = sh.Line;
                            dl.DashStyle = snap.LineDashStyle;
                        }
                        catch { }
                        break;
                    case MsoTextBox:
                        sh.Left = L;
                        sh.Top = T;
                        // Text boxes keep at least 8 points per side, however small the relative
                        // box is.
                        sh.Width = Math.Max(8f, w);
                        sh.Height = Math.Max(8f, h);
                        sh.Rotation = snap.Rotation;
                        try
                        {
                            dynamic dtr = sh.TextFrame.TextRange;
                            // Font size is scaled but floored at 4 points, while the paragraph
                            // spacing below is scaled with no floor.
                            dtr.Font.Size = Math.Max(4f, snap.FontSize * s);

                            float spB = (float)(snap.ParaSpaceBeforePt * s);
                            float spA = (float)(snap.ParaSpaceAfterPt * s);
                            ScaleLabelTextFormatHelper.ApplyShapeTextFrameTight(sh, true);
                            ScaleLabelTextFormatHelper.ApplyParagraphFormat(sh, spB, spA, snap.LineSpacingRule, snap.LineSpacing);
                        }
                        catch { }
                        break;
                    case MsoAutoShape:
                        // Without a recorded auto shape type, the shape is neither moved nor
                        // restyled.
                        if (snap.AutoShapeType.HasValue)
                        {
                            sh.Left = L;
                            sh.Top = T;
                            sh.Width = Math.Max(2f, w);
                            sh.Height = Math.Max(2f, h);
                            sh.Rotation = snap.Rotation;

                            if (snap.FillForeColorRgb.HasValue)
                            {
                                try
                                {
                                    dynamic df = sh.Fill;
                                    df.Visible = MsoTrue;
                                    df.ForeColor.RGB = snap.FillForeColorRgb.Value;
                                }
                                catch { }
                            }
                            // The outline is restyled only when the snapshot marks it visible and
                            // has a colour, so a weight without a colour is ignored; unlike line
                            // shapes, this weight has no minimum.
                            if (snap.LineVisible == true)
                            {
                                if (snap.AutoShapeLineForeColorRgb.HasValue)
                                {
                                    try
                                    {
                                        dynamic dln = sh.Line;
                                        dln.Visible = MsoTrue;
                                        dln.ForeColor.RGB = snap.AutoShapeLineForeColorRgb.Value;
                                        if (snap.AutoShapeLineWeight.HasValue)
                                            dln.Weight = snap.AutoShapeLineWeight.Value * s;
                                    }
                                    catch { }
                                }
                            }
                        }
                        break;
                }
            }
            catch { }
        }
    }
}
