/*
 * Places a small bold text box over a picture's top-left corner that shows the panel's label, or a
 * letter derived from its index.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using EVNERIA.Services;
using Newtonsoft.Json;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureFigureToPptService
    {
        private static void PlacePanelLabel(Slide slide, Microsoft.Office.Interop.PowerPoint.Shape pic, string label, int index)
        {
            // A blank label falls back to a letter from the index: index 0 gives "a", and index 27
            // wraps to 27 % 26 = 1, giving "b".
            string text = string.IsNullOrWhiteSpace(label) ? ((char)('a' + (index % 26))).ToString() : label.Trim();
            // Any exception while adding the text box is ignored, so the picture stays unlabeled.
            try
            {
                dynamic s = slide;
                // The width grows ten points per character with a minimum of 18: "a" gives 18 and
                // "ab" gives 28.
                dynamic tb = (Microsoft.Office.Interop.PowerPoint.Shape)s.Shapes.AddTextbox(MsoTextOrientationHorizontal, pic.Left + 4f, pic.Top + 2f, Math.Max(18f, text.Length * 10f + 8f), 16f);
                tb.TextFrame.TextRange.Text = text;
                tb.TextFrame.TextRange.Font.Size = 11f;
                tb.TextFrame.TextRange.Font.Bold = -1;
                tb.TextFrame.TextRange.Font.Color.RGB = 1120295;
                // -1 and 0 are the Office true and false values: the box gets a mostly opaque
                // white fill and no outline.
                tb.Fill.Visible = -1;
                tb.Fill.Solid();
                tb.Fill.ForeColor.RGB = 16777215;
                tb.Fill.Transparency = 0.15f;
                tb.Line.Visible = 0;
            }
            catch
            {
            }
        }
    }
}
