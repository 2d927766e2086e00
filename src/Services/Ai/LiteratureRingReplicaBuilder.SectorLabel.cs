/*
 * Places one text label on a slide at a point given by radius and clockwise angle from the top
 * around a ring centre, draws it as an unfilled, borderless textbox, and returns 1 if it was
 * created or 0 if that failed.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using DrawColor = System.Drawing.Color;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using SystemFonts = System.Drawing.SystemFonts;
using Font = System.Drawing.Font;
using PointF = System.Drawing.PointF;
#pragma warning disable CS8600, CS8601, CS8602, CS8625

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureRingReplicaBuilder
    {
        private static int PlaceSectorLabel(dynamic slideDyn, float cx, float cy, float rMid,
            float midDegCw, string label, float fontPt, bool bold)
        {
            try
            {
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rMid, midDegCw, out var pcx, out var pcy);
                // Width is guessed from character count; for example, 10 characters at 12pt give
                // 10*12*0.55+12 = 78, with a floor of 48.
                float w = Math.Max(48f, label.Length * fontPt * 0.55f + 12f);
                float h = Math.Max(16f, fontPt * 1.45f);
                // Subtracting half the width and height centres the box on the polar point.
                var tb = (Shape)slideDyn.Shapes.AddTextbox(MsoTextOrientationHorizontal, pcx - w / 2f, pcy - h / 2f, w, h);
                dynamic d = tb;
                d.TextFrame.WordWrap = -1;
                d.TextFrame.TextRange.Text = label;
                // The font size is clamped to 7–20pt, while the box size above uses the unclamped
                // value.
                d.TextFrame.TextRange.Font.Size = Math.Max(7f, Math.Min(20f, fontPt));
                d.TextFrame.TextRange.Font.Bold = bold ? -1 : 0;
                d.TextFrame.TextRange.Font.Color.RGB = 2042167;
                d.TextFrame.TextRange.ParagraphFormat.Alignment = 2;
                d.Fill.Visible = 0;
                d.Line.Visible = 0;
                // Failures when naming or tagging are ignored, so the label still counts as
                // placed.
                try
                {
                    tb.Name = SanitizeName("EVNERIA_Lbl_" + label);
                    tb.Tags.Add("EVNERIA_RING_LABEL", label);
                }
                catch
                {
                }
                return 1;
            }
            catch
            {
                // Any failure while creating or styling the box yields 0 instead of throwing.
                return 0;
            }
        }
    }
}
