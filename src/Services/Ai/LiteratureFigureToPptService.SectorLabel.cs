/*
 * Adds one text label to a PowerPoint slide, centred on a point at the given radius and
 * clockwise-from-top angle, and returns 1 if it was added or 0 if not.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureFigureToPptService
    {
        private static int PlaceSectorLabel(dynamic slideDyn, float cx, float cy, float rMid, float midDegCw, string label, float fontPt)
        {
            // Any failure while adding or styling the label returns 0 instead of throwing.
            try
            {
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rMid, midDegCw, out var px, out var py);
                // For example, 10 characters at 10pt give 10*10*0.55+12 = 67; short labels get the
                // 36pt minimum.
                var w = Math.Max(36f, label.Length * fontPt * 0.55f + 12f);
                var h = Math.Max(14f, fontPt * 1.4f);
                // Subtracting half the width and height centres the box on the polar point.
                var left = px - w / 2f;
                var top = py - h / 2f;
                dynamic shape = (Shape)slideDyn.Shapes.AddTextbox(MsoTextOrientationHorizontal, left, top, w, h);
                shape.TextFrame.WordWrap = -1;
                shape.TextFrame.TextRange.Text = label;
                // The font size is kept between 7 and 18, but the box size uses the unclamped
                // fontPt.
                shape.TextFrame.TextRange.Font.Size = Math.Max(7f, Math.Min(18f, fontPt));
                shape.TextFrame.TextRange.Font.Color.RGB = 1120295;
                shape.TextFrame.TextRange.ParagraphFormat.Alignment = 2;
                shape.Fill.Visible = 0;
                shape.Line.Visible = 0;
                return 1;
            }
            catch { return 0; }
        }
    }
}
