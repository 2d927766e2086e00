/*
 * Adds a wrapped, bold, borderless text label to a PowerPoint slide.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ShapeFieldDomainEngine
    {
        /// <summary>
        /// Any exception is swallowed, so callers get no signal; a failure after AddTextbox can
        /// leave a partly styled shape behind.
        /// </summary>
        private static void AddVolumeGuideLabel(dynamic dSlide, string name, float left, float top, int rgb, string text)
        {
            try
            {
                Shape shape = dSlide.Shapes.AddTextbox(1, left, top, 180f, 78f);
                shape.Name = name;
                dynamic tb = shape;
                tb.Fill.Visible = 0;
                tb.Line.Visible = 0;
                // Office tri-state values: -1 means true, 0 means false.
                tb.TextFrame.WordWrap = -1;
                tb.TextFrame.TextRange.Text = text ?? string.Empty;
                tb.TextFrame.TextRange.Font.Size = 11f;
                tb.TextFrame.TextRange.Font.Color.RGB = rgb;
                try { tb.TextFrame.TextRange.Font.Bold = -1; } catch { }
                // ZOrder(1) sends the label behind existing shapes.
                try { tb.ZOrder(1); } catch { }
            }
            catch { }
        }
    }
}
