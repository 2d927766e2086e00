using System;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureRingReplicaBuilder
    {
        /// <summary>
        /// Places a centered, borderless text label on the slide and tags it as a ring label.
        /// Returns 1 when the label was added, otherwise 0.
        /// </summary>
        private static int PlaceCenteredLabel(dynamic slideDyn, float cx, float cy,
            string label, float fontPt, bool bold)
        {
            try
            {
                // Estimated width, at least 90pt; e.g. 10 characters at 12pt gives 10*12*0.72+16 =
                // 102.4.
                float w = Math.Max(90f, label.Length * fontPt * 0.72f + 16f);
                float h = fontPt * 1.35f;
                // AddTextbox takes the top-left corner, so half the size is subtracted to centre
                // on (cx, cy).
                dynamic lbl = slideDyn.Shapes.AddTextbox(MsoTextOrientationHorizontal, cx - w / 2f, cy - h / 2f, w, h);
                // No wrapping keeps the label on one line.
                lbl.TextFrame.WordWrap = 0;
                lbl.TextFrame.AutoSize = 1;
                lbl.TextFrame.TextRange.Text = label;
                lbl.TextFrame.TextRange.Font.Size = fontPt;
                // Office booleans use -1 for true.
                lbl.TextFrame.TextRange.Font.Bold = bold ? -1 : 0;
                lbl.TextFrame.TextRange.Font.Color.RGB = 0x111827;
                lbl.TextFrame.TextRange.ParagraphFormat.Alignment = 2; // centered
                lbl.Fill.Visible = 0;
                lbl.Line.Visible = 0;
                try { lbl.Name = "EVNERIA_Lbl_Hub"; lbl.Tags.Add("EVNERIA_RING_LABEL", label); }
                catch { /* tags optional */ }
                return 1;
            }
            catch { return 0; }
        }
    }
}
