/*
 * Draws one colour swatch on a PowerPoint slide: a circle filled from the swatch's hex colour and
 * placed by fractional coordinates inside a box, with a centred label under it showing the hex
 * code. It returns 2 on success, or 0 when the swatch is missing or a call throws.
 */
using System;
using System.Linq;
using System.Windows.Media;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Ai
{
    /// <summary>
    /// Literature 环形图复刻：按论文识别出的坐标、色环尺寸在 POT 中创建可编辑矢量图。
    /// </summary>
    internal static partial class LiteratureRingReplicaBuilder
    {
        private static int PlaceSwatch(dynamic slideDyn, float left, float top, float w, float h,
            LiteratureSwatch sw)
        {
            if (sw == null || string.IsNullOrWhiteSpace(sw.Hex)) return 0;
            try
            {
                // Radius is a fraction of the box's shorter side, with a floor of 0.02; for
                // example, R 0.1 in a 200 by 100 box gives 10.
                float r = (float)(Math.Max(0.02, sw.R) * Math.Min(w, h));
                float cx = left + (float)(sw.X * w);
                float cy = top + (float)(sw.Y * h);
                Shape o = slideDyn.Shapes.AddShape(MsoShapeOval, cx - r, cy - r, r * 2f, r * 2f);
                dynamic osh = o;
                // An unparsable hex keeps the default fill, but the outline and label are still
                // drawn.
                if (TryParseHtmlColor(sw.Hex, out int rgb))
                {
                    osh.Fill.Visible = -1;
                    osh.Fill.Solid();
                    osh.Fill.ForeColor.RGB = rgb;
                }
                osh.Line.Visible = -1;
                osh.Line.Weight = 0.75f;
                osh.Line.ForeColor.RGB = 13358561;
                // A failure to set the name is swallowed so that the label is still added.
                try
                {
                    o.Name = "EVNERIA_Swatch_" + sw.Hex.Trim().TrimStart('#');
                }
                catch
                {
                }

                // The label is 60 wide, centred on cx, and starts 2 points below the circle's
                // bottom edge.
                dynamic lbl = (Shape)slideDyn.Shapes.AddTextbox(MsoTextOrientationHorizontal,
                    cx - 30f, cy + r + 2f, 60f, 14f);
                lbl.TextFrame.TextRange.Text = sw.Hex.Trim().TrimStart('#');
                lbl.TextFrame.TextRange.Font.Size = 8f;
                lbl.TextFrame.TextRange.Font.Color.RGB = 6583435;
                lbl.TextFrame.TextRange.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignCenter;
                lbl.Fill.Visible = 0;
                lbl.Line.Visible = 0;
                return 2;
            }
            catch
            {
                return 0;
            }
        }
    }
}
