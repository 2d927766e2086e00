/*
 * Captures a decoration shape's position relative to a picture, plus formatting specific to its
 * type, into a DecorationSnapshot by reading PowerPoint COM properties through dynamic. Geometry
 * comes from ComputeDecorRelativeToPictureInSlideSpace before any type check. Text boxes,
 * autoshapes and lines each record their own property set. Any other shape type, or a failed read
 * that has no fallback of its own, returns null instead of a snapshot.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Office.Interop.PowerPoint;
using SD = System.Drawing;

namespace EVNERIA.Services
{
    internal static partial class SemScaleReplicationService
    {
        private static DecorationSnapshot BuildSnapshot(Shape sh, Shape pic, float pw, float ph)
        {
            // Type is read dynamically and cast to int so it can be compared with the Mso
            // constants below.
            int t = (int)((dynamic)sh).Type;
            double rx, ry, rw, rh;
            ComputeDecorRelativeToPictureInSlideSpace(sh, pic, pw, ph, out rx, out ry, out rw, out rh);
            var s = new DecorationSnapshot
            {
                ShapeType = t,
                RelLeft = rx,
                RelTop = ry,
                RelWidth = rw,
                RelHeight = rh,
                Rotation = sh.Rotation
            };
            // The outer catch turns any unguarded read failure, such as Text, Size, Bold,
            // AutoShapeType or any line property, into null and discards the partly filled
            // snapshot.
            try
            {
                if (t == MsoTextBox)
                {
                    object tr = sh.TextFrame.TextRange;
                    s.Text = (((dynamic)tr).Text as string) ?? string.Empty;
                    // When Name does not come back as a string, "as string" yields null and the
                    // font falls back to Arial.
                    s.FontName = (((dynamic)((dynamic)tr).Font).Name as string) ?? "Arial";
                    s.FontSize = (float)((dynamic)((dynamic)tr).Font).Size;
                    // Bold is a tri-state value, so any nonzero value counts as bold, including
                    // msoTrue (-1) and mixed (-2).
                    s.FontBold = (int)(dynamic)((dynamic)((dynamic)tr).Font).Bold != 0;
                    try
                    {
                        s.FontItalic = (int)(dynamic)((dynamic)((dynamic)tr).Font).Italic != 0;
                    }
                    catch { s.FontItalic = false; }
                    try
                    {
                        // A colour that does not unbox as an int becomes 0.
                        s.FontColorRgb = (((dynamic)((dynamic)((dynamic)tr).Font).Color).RGB as int?) ?? 0;
                    }
                    catch { s.FontColorRgb = 0; }
                    try
                    {
                        s.ParagraphAlign = (int)(dynamic)((dynamic)((dynamic)tr).ParagraphFormat).Alignment;
                    }
                    catch { s.ParagraphAlign = 0; }
                    try
                    {
                        // Spacing is taken from the first paragraph only. If any of the four reads
                        // fails, all four are reset to zero together.
                        dynamic para = ((dynamic)tr).Paragraphs(1).ParagraphFormat;
                        s.ParaSpaceBeforePt = (float)(dynamic)para.SpaceBefore;
                        s.ParaSpaceAfterPt = (float)(dynamic)para.SpaceAfter;
                        s.LineSpacingRule = (int)(dynamic)para.LineRuleWithin;
                        s.LineSpacing = (float)(dynamic)para.SpaceWithin;
                    }
                    catch
                    {
                        s.ParaSpaceBeforePt = 0f;
                        s.ParaSpaceAfterPt = 0f;
                        s.LineSpacingRule = 0;
                        s.LineSpacing = 0f;
                    }
                }
                else if (t == MsoAutoShape)
                {
                    s.AutoShapeType = (int)(dynamic)((dynamic)sh).AutoShapeType;
                    try
                    {
                        object fill = ((dynamic)sh).Fill;
                        // The fill colour is recorded only for a visible fill; otherwise it stays
                        // null.
                        if ((int)(dynamic)((dynamic)fill).Visible == MsoTrue)
                            s.FillForeColorRgb = (((dynamic)((dynamic)fill).ForeColor).RGB as int?);
                    }
                    catch { s.FillForeColorRgb = null; }
                    try
                    {
                        object ln = ((dynamic)sh).Line;
                        s.LineVisible = (int)(dynamic)((dynamic)ln).Visible == MsoTrue;
                        // Colour and weight are read only for a visible outline. If a later read
                        // fails, the catch sets LineVisible back to false, but a colour already
                        // read is kept.
                        if (s.LineVisible == true)
                        {
                            s.AutoShapeLineForeColorRgb = (((dynamic)((dynamic)ln).ForeColor).RGB as int?);
                            s.AutoShapeLineWeight = (float)(dynamic)((dynamic)ln).Weight;
                        }
                    }
                    catch
                    {
                        s.LineVisible = false;
                    }
                }
                else if (t == MsoLine)
                {
                    // Unlike the autoshape outline, these reads have no guard of their own, so any
                    // failure falls through to the outer catch and returns null.
                    object line = ((dynamic)sh).Line;
                    s.LineForeColorRgb = (((dynamic)((dynamic)line).ForeColor).RGB as int?);
                    s.LineWeight = (float)(dynamic)((dynamic)line).Weight;
                    s.LineDashStyle = (int)(dynamic)((dynamic)line).DashStyle;
                }
                else
                    return null;
            }
            catch
            {
                return null;
            }
            return s;
        }

    }
}
