/*
 * Turns a PowerPoint shape's outline into a visible solid fill and reads back its fill colour,
 * using dynamic COM access with failures ignored.
 */
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office;
using pptxApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        internal static void EnsureSolidFill(Shape shape)
        {
            try
            {
                dynamic dynShape = shape;
                // -1 is the Office true value, so an already visible fill keeps its colour and
                // only loses its outline.
                if ((int)dynShape.Fill.Visible != -1)
                {
                    dynShape.Fill.Visible = -1;
                    dynShape.Fill.Solid();

                    if ((int)dynShape.Line.Visible == -1)
                    {
                        // The outline colour is copied before the outline is hidden, so it carries
                        // over as the fill colour.
                        dynShape.Fill.ForeColor.RGB = dynShape.Line.ForeColor.RGB;
                    }
                }

                dynShape.Line.Visible = 0;
            }
            catch { }
        }

        internal static int TryReadFillRgb(Shape shape)
        {
            try
            {
                dynamic dynShape = shape;
                if ((int)dynShape.Fill.Visible == -1)
                    return (int)dynShape.Fill.ForeColor.RGB;
            }
            catch { }
            // Reached when the fill is hidden or when reading it throws.
            return TryReadLineRgb(shape);
        }
    }
}
