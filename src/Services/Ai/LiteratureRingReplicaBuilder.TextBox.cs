/*
 * Adds one text box to a slide by scaling the fractional position and size of a LiteratureText
 * into the given area, then styling it with no fill or outline; returns 1 when placed and 0
 * otherwise.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using OfficeInterop = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureRingReplicaBuilder
    {
        private static int PlaceTextBox(dynamic slideDyn, float left, float top, float w, float h, LiteratureText t)
        {
            if(t == null || string.IsNullOrWhiteSpace(t.Text))
            {
                return 0;
            }

            try
            {
                // Floors keep tiny boxes usable, e.g. W 0.1 of width 200 gives 20, raised to 24.
                float fw = (float) Math.Max(24.0, t.W * w);
                float fh = (float) Math.Max(12.0, t.H * h);
                dynamic sh = (OfficeInterop.Shape) slideDyn.Shapes.AddTextbox(MsoTextOrientationHorizontal, left + (float) (t.X * w), top + (float) (t.Y * h), fw, fh);
                // Office uses -1 for true, as with Bold below.
                sh.TextFrame.WordWrap = -1;
                sh.TextFrame.TextRange.Text = t.Text;
                // FontScale is a fraction of area height, e.g. 0.05 of 400 gives 20pt; the result
                // is then clamped to 7–28pt.
                float pt = t.FontScale > 0.005
                           ? (float) (t.FontScale * h)
                           : Math.Max(8f, h * 0.03f);
                sh.TextFrame.TextRange.Font.Size = Math.Max(7f, Math.Min(28f, pt));
                sh.TextFrame.TextRange.Font.Bold = t.Bold ? -1 : 0;
                sh.TextFrame.TextRange.Font.Color.RGB = (int) 0x111827;
                sh.Fill.Visible = 0;
                sh.Line.Visible = 0;
                return 1;
            }
            catch
            {
                // Any interop failure reports the box as not placed.
                return 0;
            }
        }
    }
}
